using MqCenCore;

namespace RecordImporter
{
    public partial class ExcelAssetsDataConverter
    {
        //The standard assets project the rows are imported to
        private VNProject _project;
    }
}
