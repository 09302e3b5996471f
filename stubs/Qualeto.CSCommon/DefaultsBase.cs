// Stand-in for Qualeto.CSCommon's DefaultsBase: fills the values an object lacks with defaults.
using System;

namespace Qualeto.CSCommon
{
    public class DefaultsBase
    {
        protected static void SetProperty<T>(T? current, Action setDefault) where T : struct
        {
            if (current == null)
                setDefault();
        }
    }
}
