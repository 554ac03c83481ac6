namespace CCTV
{
    static class AssemblyInfo
    {
        internal const string VERSION_STRING = "13.0.1.431";
    }
}
