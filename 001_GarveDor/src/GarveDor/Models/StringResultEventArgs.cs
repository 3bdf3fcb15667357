using System;

namespace GarveDor.Models
{
    public class StringResultEventArgs : EventArgs
    {
        public string Result { get; set; }
    }
}
