using System;

namespace Intel.SUR.Common
{
    // a pair whose equal values give equal hash codes
    public class VTuple<T1, T2> : Tuple<T1, T2>
    {
        public VTuple(T1 item1, T2 item2)
            : base(item1, item2)
        {

        }
    }
}
