/*
 * Declares a serializable exception whose parameterless constructor supplies a fixed message.
 */
using System;

namespace BraroTix
{
    [Serializable]
    class SensorMissingException : Exception
    {
        public SensorMissingException() : base("No simple orientation sensors were found.")
        { }
    }
}
