/*
 * Keeps the last 20 correction values in a ring buffer and averages them. Once the buffer is full,
 * AddCorrection overwrites the oldest slot. GetCorrection returns 1 until at least 5 values exist,
 * and after that the mean of the stored values.
 */
namespace Netlib2.Timestamps
{
    public class NetlibTimeCorrectionFilter
    {
        private const int CorrectionFilterSize = 20;
        private const int MinCorrectionFilterCount = 5;
        private readonly double[] _correctionFilter = new double[CorrectionFilterSize];
        int _correctionFilterCount = 0;
        int _correctionFilterPosition = 0;
        public void AddCorrection(double correction) // one second ->
        {
            _correctionFilter[_correctionFilterPosition] = correction;
            _correctionFilterPosition++;
            if (_correctionFilterPosition >= CorrectionFilterSize)
            {
                _correctionFilterPosition = 0;
            }
            if (_correctionFilterCount < CorrectionFilterSize)
            {
                _correctionFilterCount++;
            }
        }

        public double GetCorrection()
        {
            if (_correctionFilterCount < MinCorrectionFilterCount)
            {
                return 1;
            }
            double correction = 0;
            // Before the buffer fills, slots 0 to count-1 are exactly the written ones, so the
            // mean is correct both then and after wrap-around. For example, after 3 adds
            // GetCorrection still returns 1.
            for (int i = 0; i < _correctionFilterCount; i++)
                correction += _correctionFilter[i];
            return correction / _correctionFilterCount;
        }
    }
}
