/*
 * A token-cache record keyed by UserTokenCacheId, and a static in-memory list to hold such
 * records. ApplicationDbContext is only a static holder here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace ServiceCensusCore.Models
{
    public static class ApplicationDbContext
    {
        /// <summary>
        /// The list is shared by every request in the process and stays null until something
        /// assigns it.
        /// </summary>
        public static List<UserTokenCache> UserTokenCacheList { get; set; }
    }


    public class UserTokenCache
    {
        [Key]
        public int UserTokenCacheId { get; set; }
        public string webUserUniqueId { get; set; }
        public byte[] cacheBits { get; set; }
        public DateTime LastWrite { get; set; }
    }
}
