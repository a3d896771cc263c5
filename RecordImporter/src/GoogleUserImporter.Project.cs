using MqCenCore;

namespace RecordImporter
{
    public partial class GoogleUserImporter
    {
        //The users project the Google users are imported to
        private readonly VNProject _usersProject;
    }
}
