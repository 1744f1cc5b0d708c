/*
 * Pairs a current rating with a voltage rating; the constructor sets both once and the properties
 * only read them back. A static factory builds preset pairs from a numeric type code.
 */
namespace DorviDor
{
    public class CBooster
    {
        /// <summary>
        /// Only the constructor assigns these two fields, so each instance keeps the pair it was
        /// built with.
        /// </summary>
        private BelraBex.CurrentObservable _currentRange;
        private BelraBex.VoltageObservable _voltageLimit;

        public BelraBex.CurrentObservable CurrentRange
        { 
            get { return _currentRange; }
        }

        public BelraBex.VoltageObservable VoltageLimit
        { 
            get { return _voltageLimit; }
        }

        public CBooster(BelraBex.CurrentObservable currentRange, BelraBex.VoltageObservable voltageLimit)
        {
            _currentRange = currentRange;
            _voltageLimit = voltageLimit;
        }

        /// <summary>
        /// Type codes 1, 2 and 3 give 5 A, 10 A and 20 A, each with a 20 V limit. Any other code,
        /// such as 0 or 4, returns null, so callers must check the result.
        /// </summary>
        static public CBooster MakeBooster(int nType)
        {
            CBooster booster = null;
            switch (nType)
            {
                case 1:
                    booster = new CBooster(new BelraBex.CurrentObservable(5, BelraBex.CurrentUnits.A), new BelraBex.VoltageObservable(20, BelraBex.VoltageUnits.V));
                    break;
                case 2:
                    booster = new CBooster(new BelraBex.CurrentObservable(10, BelraBex.CurrentUnits.A), new BelraBex.VoltageObservable(20, BelraBex.VoltageUnits.V));

                    break;
                case 3:
                    booster = new CBooster(new BelraBex.CurrentObservable(20, BelraBex.CurrentUnits.A), new BelraBex.VoltageObservable(20, BelraBex.VoltageUnits.V));
                    break;
                default:
                    break;
            }

            return booster;
        }
    }
}
