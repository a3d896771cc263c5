/*
 * Adds a VNProject field, _projectImportedTo, to the ImportContinuation partial class.
 */
namespace RecordImporter
{
	public partial class ImportContinuation
	{
		MqCenCore.VNProject _projectImportedTo;
	}
}
