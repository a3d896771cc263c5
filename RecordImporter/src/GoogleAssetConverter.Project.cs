using MqCenCore;
using System;

namespace RecordImporter
{
    public partial class GoogleAssetConverter
    {
        //Google's page of devices; also the ID of the assets query "System: Sync From Google"
        private const int MAX_RESULTS_PER_QUERY_PAGE = 100;

        private readonly ImportRule _importRule;
        private readonly VNProject _assetsProject;
        //Devices not synced or active since then are left out, unless the assets project lacks them
        private readonly DateTime _importOnlyChangedSince;

        public GoogleAssetConverter(VNProject assetsProject, ImportRule importRule, DateTime importOnlyChangedSince)
            : base(assetsProject.Session, importRule)
        {
            _assetsProject = assetsProject;
            _importRule = importRule;
            _importOnlyChangedSince = importOnlyChangedSince;
        }
    }
}
