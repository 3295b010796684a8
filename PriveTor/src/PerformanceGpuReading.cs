/// <summary>
/// The driver's temperature and board power for one GPU, as nvidia-smi reported them. Adapter is
/// the GPU name nvidia-smi prints and Time is the sampling moment in UTC milliseconds since the
/// Unix epoch; PerformanceWorkspace adds the values to the chart of the adapter with that name.
/// </summary>
internal sealed class PerformanceGpuReading
{
    public string Adapter;
    public long Time;
    public double? Temperature, Watts;
}
