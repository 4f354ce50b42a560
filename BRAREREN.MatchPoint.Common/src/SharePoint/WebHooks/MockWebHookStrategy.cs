/*
 * Test doubles that skip HTTP: the mock strategy echoes the posted subscription back with a fresh
 * GUID as its id.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace BRAREREN.MatchPoint.Common.SharePoint.WebHooks
{
    public class MockWebHookStrategy : IWebHookStrategy
    {
        public Task<string> Call(string webUrl, string requestUrl, string body, bool isDelete)
        {
            var request = JsonConvert.DeserializeObject<SubscriptionModel>(body);
            request.Id = Guid.NewGuid().ToString();

            return Task.FromResult(JsonConvert.SerializeObject(request));
        }
    }

    public class MockWebHookSubscriber : WebHookSubscriber
    {
        /// <summary>
        /// No callback URL provider is given, so Subscribe passes a null callback URL.
        /// </summary>
        public MockWebHookSubscriber() : base(new MockWebHookStrategy(), null)
        {
        }
    }
}
