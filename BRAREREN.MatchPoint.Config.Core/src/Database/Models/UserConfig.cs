/*
 * Links a user id to the Config row holding that user's settings.
 */
using Microsoft.EntityFrameworkCore;

namespace BRAREREN.MatchPoint.Config.Core.Database.Models
{
    public class UserConfig
    {
        public int Id { get; set; }
        public string UserId { get; set; }
        public Config Config { get; set; }
    }
}
