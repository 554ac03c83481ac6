namespace CCTV
{
    static internal class AssemblyInfo
    {
        /// <summary>
        /// Assembly version constant used by this program.
        /// </summary>
        internal const string VERSION_STRING = "13.0.1.431";
    }
}
