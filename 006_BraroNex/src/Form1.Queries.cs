using Dranono.Utils4;

namespace BraroNex
{
    public partial class Form1
    {
        // Placeholder until [app-queries] writes the query run; keeps the shell buildable.
        void executeQuery(bool shift)
        {
            logger.lprintf(SysLogLevel.Error, "Query not run (queries not joined yet): {0}", cmbQuery.Text);
        }
    }
}
