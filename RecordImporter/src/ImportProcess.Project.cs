using MqCenCore;

namespace RecordImporter
{
    public partial class ImportProcess<S, T, U>
    {
        //The project the records are imported to
        private VNProject _importToProject;
    }
}
