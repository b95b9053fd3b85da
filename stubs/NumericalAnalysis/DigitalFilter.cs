// Stand-in for the host framework's GSF library: only the members that this project calls.
namespace GSF.NumericalAnalysis;

/// <summary>
/// Direct-form IIR filter, one sample a call:
/// y[n] = (sum_k b[k] x[n-k] - sum_{k>=1} a[k] y[n-k]) / a[0].
/// </summary>
/// <param name="numerator">The coefficients b, applied to the inputs.</param>
/// <param name="denominator">The coefficients a, applied to the outputs.</param>
public class DigitalFilter(double[] numerator, double[] denominator)
{
    // m_inputs[k] holds x[n-k]; m_outputs[k] holds y[n-1-k].
    private readonly double[] m_inputs = new double[numerator.Length];
    private readonly double[] m_outputs = new double[denominator.Length];

    /// <summary>
    /// Filters the next input sample and returns the output sample.
    /// </summary>
    public double Process(double input)
    {
        Array.Copy(m_inputs, 0, m_inputs, 1, m_inputs.Length - 1);
        m_inputs[0] = input;

        double output = 0.0;

        for (int k = 0; k < numerator.Length; k++)
            output += numerator[k] * m_inputs[k];

        for (int k = 1; k < denominator.Length; k++)
            output -= denominator[k] * m_outputs[k - 1];

        output /= denominator[0];

        Array.Copy(m_outputs, 0, m_outputs, 1, m_outputs.Length - 1);
        m_outputs[0] = output;

        return output;
    }

    /// <summary>
    /// Returns the filter to rest: all past inputs and outputs zero.
    /// </summary>
    public void Reset()
    {
        Array.Clear(m_inputs);
        Array.Clear(m_outputs);
    }
}
