/*
 * Incremental PID controller: AddCorrection shifts in a new error and keeps the last three, and
 * GetCorrection adds proportional, integral and derivative increments to its previous output.
 */
namespace Netlib2.Timestamps
{
    public class NetlibTimeCorrectionPid
    {
        private double _e0;
        private double _e1;
        private double _e2;
        private readonly double _kp;
        private readonly double _ki;
        private readonly double _kd;
        private double _previousCorrection;

        public NetlibTimeCorrectionPid(double kp, double ki, double kd)
        {
            _kp = kp;
            _ki = ki;
            _kd = kd;
        }

        public void AddCorrection(double error) // one second ->
        {
            _e2 = _e1;
            _e1 = _e0;
            _e0 = error;
        }

        public double GetCorrection()
        {
            // Example with kp=1, ki=0.5 and kd=0: after errors 2 then 4, the result goes 0+2+1=3,
            // then 3+2+2=7. Calling this again without a new error adds the increments once more.
            double correction = _previousCorrection +
                                       _kp*(_e0 - _e1) +
                                       _ki*_e0 +
                                       _kd*(_e0 - 2*_e1 + _e2);
            _previousCorrection = correction;
            return correction;
        }
    }
}
