using System;

/// <summary>
/// Biquad filter adapted for HighPass filtering
/// </summary>
public class BiQuadFilter
{
    private float z1 = 0;
    private float z2 = 0;
    /// <summary>
    /// The coefficients and the cutoff are static, so all instances share one filter setting. Only
    /// the z1/z2 history belongs to each instance.
    /// </summary>
    static float a0;
    static float a1;
    static float a2;
    static float b1;
    static float b2;

    static uint cutOffFrequency;

    /// <summary>
    /// Initialize the highpass filter. The filter starts disabled (cutoff frequency 0).
    /// </summary>
    public BiQuadFilter()
    {
        z1 = z2 = 0.0f;
        // Because the setting is shared, constructing any instance resets the cutoff to 0. That
        // turns filtering off for every existing instance until setHiPassFilter is called again.
        setHiPassFilter(0);
    }
    /// <summary>
    /// Set the assumed sampling frequency and disable the filter by providing a cutoff frequency of 0.
    /// </summary>
    /// <param name="cutOffFrequency"> frequency</param>
    public static void setHiPassFilter(uint cutOffFrequency)
    {
        setHiPassFilter(16000, cutOffFrequency, 0.7071);
    }
    /// <summary>
    /// Set the filter coefficients for a given sampling frequency, the desired cutoff frequency and a qValue (Use 1/Math.Sqrt(2) as qValue).
    /// </summary>
    /// <param name="sampleFrequency">assumed sampling frequency, usually 16000</param>
    /// <param name="cutOffFrequency">cutoff frequency, for example 200</param>
    /// <param name="qValue">Use 1/Math.Sqrt(2)</param>
    public static void setHiPassFilter(int sampleFrequency, uint cutOffFrequency, double qValue)
    {
        // Example at 16000 Hz, 200 Hz cutoff and Q 0.7071: k ≈ 0.0393 and norm ≈ 0.946, giving a0
        // = a2 ≈ 0.946, a1 ≈ -1.892, b1 ≈ -1.889 and b2 ≈ 0.895. A cutoff of 0 gives k = 0, and
        // process(byte[]) then skips filtering.
        double k = Math.Tan(Math.PI * cutOffFrequency / sampleFrequency);
        double norm = 1 / (1 + k / qValue + k * k);
        BiQuadFilter.cutOffFrequency = cutOffFrequency;
        set_coeffs(norm, -2 * norm, norm, 2 * (k * k - 1) * norm, (1 - k / qValue + k * k) * norm);
    }
    /// <summary>
    /// Set the coefficients. Normally, one should only use the methods setHiPassFilter, because the coefficients will be computed there.
    /// </summary>
    /// <param name="a0">coefficient</param>
    /// <param name="a1">coefficient</param>
    /// <param name="a2">coefficient</param>
    /// <param name="b1">coefficient</param>
    /// <param name="b2">coefficient</param>
    private static void set_coeffs(double a0, double a1, double a2, double b1, double b2)
    {
        BiQuadFilter.a0 = (float)a0;
        BiQuadFilter.a1 = (float)a1;
        BiQuadFilter.a2 = (float)a2;
        BiQuadFilter.b1 = (float)b1;
        BiQuadFilter.b2 = (float)b2;
    }

    /// <summary>
    /// Process a single value of the input.
    /// </summary>
    /// <param name="input">One value of input</param>
    /// <returns>One outputed value of the filter</returns>
    private float process(float input)
    {
        // Transposed direct form II: z1 and z2 carry state across calls, so consecutive buffers
        // are filtered as one continuous stream.
        float output = input * a0 + z1;
        z1 = input * a1 + z2 - b1 * output;
        z2 = input * a2 - b2 * output;
        return output;

    }
    /// <summary>
    /// Apply the configured highpass filter, if a cutoff frequency is set. Processes PCM data encoded with a word-size of 16 bit.
    /// </summary>
    /// <param name="data">byte array with PCM data encoded with 16bit words.</param>
    internal void process(byte[] data)
    {
        if(cutOffFrequency > 0)
        {
            // Samples are 16-bit in machine byte order and are overwritten in place. An odd length
            // makes the read at the last index throw. Results outside the Int16 range are not
            // clamped before the cast.
            for (int j = 0; j < data.Length; j += 2)
            {
                BitConverter.GetBytes((Int16)Math.Round(this.process(BitConverter.ToInt16(data, j)))).CopyTo(data, j);
            }
        }
    }
}
