/*
 * Contract to set a new OU on a record under an import rule.
 */
using MqCenCore;

namespace RecordImporter
{
    public interface IExternalEntityActionExecuter
    {
        bool UpdateOU(DtsRecord assetInVZ, string newOU, ImportRule importRule);
    }
}
