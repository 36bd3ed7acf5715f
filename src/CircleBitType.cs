namespace zenmetia
{
    /// <summary>
    /// The circlebit kits, each burned by its own script.
    /// </summary>
    enum CircleBitType
    {
        Suite,
        Lite,
        SuiteV2
    }
}
