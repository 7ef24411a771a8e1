namespace ELBELIA.Gnss.Plugin
{
    /// <summary>
    /// GrainGage has value 0 and is the default trip type.
    /// </summary>
    public enum TypeOfTrip
    {
        /// <summary>
        /// Trip type with granular input will occur during a
        /// change in acceleration.
        /// </summary>
        GrainGage,

        Flush,

        Distance
    }
}
