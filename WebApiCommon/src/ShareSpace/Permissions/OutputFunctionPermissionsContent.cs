/*
 * Nullable permission flags for updating output templates and running output, where null means not
 * decided at this level. Merge copies the parent's value only into flags that are still null and
 * returns the same object.
 */
namespace WebApiCommon.ShareSpace.Permissions
{
    public class OutputFunctionPermissionsContent :
        IMergeable<OutputFunctionPermissionsContent>
    {
        public bool? OutputTemplateUpdate { get; set; }
        public bool? OutputRun { get; set; }

        public bool HasValue()
        {
            return OutputTemplateUpdate.HasValue ||
                OutputRun.HasValue;
        }

        public OutputFunctionPermissionsContent Merge(OutputFunctionPermissionsContent parent)
        {
            if (parent == null)
            {
                return this;
            }

            // ?? keeps an explicit false. If the parent's value is null too, the flag stays null.
            OutputTemplateUpdate = OutputTemplateUpdate ?? parent.OutputTemplateUpdate;
            OutputRun = OutputRun ?? parent.OutputRun;

            return this;
        }
    }
}
