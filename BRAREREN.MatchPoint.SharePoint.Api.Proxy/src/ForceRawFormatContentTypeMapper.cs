namespace BRAREREN.MatchPoint.SharePoint.Api.Proxy
{
    using System.ServiceModel.Channels;

    /// <summary>
    /// Maps any responses as RAW content
    /// </summary>
    public class ForceRawFormatContentTypeMapper : WebContentTypeMapper
    {
      /// <summary>
      /// Gets the message content format for the response
      /// </summary>
      /// <param name="contentType">The content type of the message</param>
      /// <returns>The content formaat mapped to the content type</returns>
      public override WebContentFormat GetMessageFormatForContentType(string contentType)
      {
        // Every content type, JSON and XML included, reaches operations as a raw stream rather
        // than being parsed.
        return WebContentFormat.Raw;
      }
    }
}
