namespace Wiper
{
    /// <summary>
    /// One slot of the SMART attribute page, as SmartParser reads it. Threshold and IsFailing are
    /// null when no thresholds page was given.
    /// </summary>
    public sealed class SmartAttribute
    {
        public byte Id { get; set; }
        public string Name { get; set; }
        public byte Current { get; set; }
        public byte Worst { get; set; }
        public byte? Threshold { get; set; }
        public ulong RawValue { get; set; }
        public bool? IsFailing { get; set; }
    }
}
