namespace ElviRex
{
    /// <summary>
    /// The scanner's entry: RunMe reads the command line, runs the scripts and ends the process.
    /// </summary>
    public interface IElviRex_Scanner
    {
        void RunMe();
    }
}
