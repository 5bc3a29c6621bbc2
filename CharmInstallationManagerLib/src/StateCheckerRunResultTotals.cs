/*
 * Holds the counts from one run of state checkers: how many ran, changed or errored.
 */
namespace CharmInstallationManagerLib
{
    public class StateCheckerRunResultTotals
    {
        public int Total { get; set; }
        public int Changed { get; set; }
        public int Errored { get; set; }
    }
}
