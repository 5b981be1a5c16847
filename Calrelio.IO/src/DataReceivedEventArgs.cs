/*
 * Carries a private copy of one slice of a byte buffer as the payload of a data-received event,
 * plus an optional identity string. Both constructors copy at once, so later reuse of the source
 * buffer does not change what handlers see.
 */
using System;

namespace Calrelio.IO
{
    public class DataReceivedEventArgs : EventArgs
    {
        #region [Variables]
        protected byte[] _data = null;
        protected int _length = 0;
        protected string _identity = null;
        #endregion

        #region [Constructors]
        public DataReceivedEventArgs(byte[] data, int start, int length)
        {
            _data = new byte[length];
            _length = length;

            // Array.Copy throws if start plus length runs past the end of data. A negative length
            // already fails at the array allocation. Length therefore always equals Data.Length.
            Array.Copy(data, start, _data, 0, length);
        }

        public DataReceivedEventArgs(string identity, byte[] data, int start, int length)
            : this(data, start, length)
        {
            _identity = identity;
        }
        #endregion

        #region [Properties]
        public byte[] Data
        {
            get { return _data; }
        }

        public int Length
        {
            get { return _length; }
        }

        public string Identity
        {
            get { return _identity; }
        }
        #endregion
    }
}
