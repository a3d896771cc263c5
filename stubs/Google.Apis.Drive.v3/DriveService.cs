// Stand-in for Google.Apis.Drive.v3 (not served on NuGet): the service, its files resource and the
// file data the code calls; a list is a real HTTP call and an upload Google's resumable upload,
// both through the Google.Apis core. Also Google.Apis.Gmail.v1's scope names, which the sign-in asks for.
using System;
using System.Collections.Generic;
using System.IO;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Drive.v3
{
    /// <summary>
    /// The Drive service. Base URI: the initializer's, else CENSUS_GOOGLE_URL (this installation's
    /// setting for the local stand-in), else Google's.
    /// </summary>
    public class DriveService : BaseClientService
    {
        public DriveService(Initializer initializer) : base(initializer)
        {
            Files = new FilesResource(this);
        }

        public override string Name => "drive";
        public override string BaseUri => BaseUriOverride ?? Environment.GetEnvironmentVariable("CENSUS_GOOGLE_URL") ?? "https://www.googleapis.com/";
        public override string BasePath => "";
        public override IList<string> Features => new string[0];

        public FilesResource Files { get; }

        public static class Scope
        {
            public const string DriveFile = "https://www.googleapis.com/auth/drive.file";
        }
    }

    public class FilesResource
    {
        private readonly IClientService _service;

        internal FilesResource(IClientService service)
        {
            _service = service;
        }

        /// <summary>A new file with its content, sent as a resumable upload.</summary>
        public CreateMediaUpload Create(Data.File body, Stream stream, string contentType)
        {
            return new CreateMediaUpload(_service, body, stream, contentType);
        }

        public ListRequest List()
        {
            return new ListRequest(_service);
        }

        public class CreateMediaUpload : ResumableUpload<Data.File, Data.File>
        {
            public CreateMediaUpload(IClientService service, Data.File body, Stream stream, string contentType)
                : base(service, "upload/drive/v3/files", "POST", stream, contentType)
            {
                Body = body;
            }

            [RequestParameter("fields", RequestParameterType.Query)]
            public virtual string Fields { get; set; }
        }

        /// <summary>
        /// Only PageSize and Fields are offered; the library's request also has PageToken and Q, so
        /// only the first page can be fetched and files cannot be searched.
        /// </summary>
        public class ListRequest : ClientServiceRequest<Data.FileList>
        {
            public ListRequest(IClientService service) : base(service)
            {
                InitParameters();
            }

            [RequestParameter("pageSize", RequestParameterType.Query)]
            public virtual int? PageSize { get; set; }

            [RequestParameter("fields", RequestParameterType.Query)]
            public virtual string Fields { get; set; }

            public override string MethodName => "list";
            public override string HttpMethod => "GET";
            public override string RestPath => "drive/v3/files";

            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("pageSize", new Discovery.Parameter { Name = "pageSize", IsRequired = false, ParameterType = "query" });
                RequestParameters.Add("fields", new Discovery.Parameter { Name = "fields", IsRequired = false, ParameterType = "query" });
            }
        }
    }
}

namespace Google.Apis.Drive.v3.Data
{
    public class File : IDirectResponseSchema
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("name")]
        public virtual string Name { get; set; }

        [JsonProperty("parents")]
        public virtual IList<string> Parents { get; set; }

        public virtual string ETag { get; set; }
    }

    /// <summary>
    /// Lacks the library's NextPageToken, so a following page is never reported to the caller.
    /// </summary>
    public class FileList : IDirectResponseSchema
    {
        [JsonProperty("files")]
        public virtual IList<File> Files { get; set; }

        public virtual string ETag { get; set; }
    }
}

namespace Google.Apis.Gmail.v1
{
    /// <summary>
    /// Only scope names: unlike the library's GmailService client service, this static class cannot
    /// be built or call Gmail.
    /// </summary>
    public static class GmailService
    {
        public static class Scope
        {
            public const string MailGoogleCom = "https://mail.google.com/";
            public const string GmailSend = "https://www.googleapis.com/auth/gmail.send";
            public const string GmailReadonly = "https://www.googleapis.com/auth/gmail.readonly";
        }
    }
}
