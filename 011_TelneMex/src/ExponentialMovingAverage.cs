using System;

namespace TelneMex
{
    /// <summary>
    /// Mutable struct: copies keep their own state, so hold it in a field, not a copied local.
    /// </summary>
    public struct ExponentialMovingAverage
    {
        readonly double alpha; // 0 < alpha <= 1
        bool initialized;
        public double Value;
        public double Variance;
        public double StandardDeviation;

        // the 'n' period is used to calculate the alpha smoothing factor.
        // alpha = 2 / (N+1)
        // -> for example, for a period of 25 entries, N=25
        public ExponentialMovingAverage(int n)
        {
            // Example: n = 25 gives alpha = 2 / 26 ≈ 0.077. n must be at least 1 to keep alpha in
            // (0, 1].
            alpha = 2.0 / (n + 1);
            initialized = false;
            Value = 0;
            Variance = 0;
            StandardDeviation = 0;
        }

        // new value is weighted with the "period" that was provided in constructor.
        public void Add(double newValue)
        {
            // The first sample only seeds the mean; variance stays 0 until a second sample
            // arrives.
            if (initialized)
            {
                // for standard deviation, we need to diff to the old mean
                var diff = newValue - Value;

                // calculate the new mean
                Value += alpha * diff;

                // calculate variance & standard deviation
                Variance = (1 - alpha) * (Variance + alpha * diff * diff);
                // Variance is never negative here because (1 - alpha) >= 0 and diff * diff >= 0.
                StandardDeviation = Math.Sqrt(Variance);
            }
            else
            {
                Value = newValue;
                initialized = true;
            }
        }

        public void Reset()
        {
            initialized = false;
            Value = 0;
            Variance = 0;
            StandardDeviation = 0;
        }
    }
}
