/*
 * Base class that holds the TxlNetManager its subclasses send messages through.
 */
namespace VELLENO.Manager
{
    public abstract class BaseManager
    {

        protected TxlNetManager sc;

        public BaseManager(TxlNetManager sc)
        {
            this.sc = sc;
        }
    }
}
