namespace GarvoTia
{
    /// <summary>
    /// Exit codes in the monitor's order: PrintOutput prints the results for every code below ER
    /// and an error from ER on.
    /// </summary>
    enum RESULT_CODE
    {
        OK = 0,
        WA = 1,
        ER = 2,
        S_EXCEPTION = 3
    }
}
