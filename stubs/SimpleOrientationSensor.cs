// Stands in for the Windows sensor API (Windows.Devices.Sensors), a device this machine lacks.
// The device is a text file: the setting SIMPLE_ORIENTATION_SENSOR_FILE names a file that holds
// one SimpleOrientation name, and writing another name into it turns the device.
using System;
using System.IO;
using System.Threading;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Devices.Sensors
{
    using Windows.Foundation;

    public enum SimpleOrientation
    {
        NotRotated = 0,
        Rotated90DegreesCounterclockwise = 1,
        Rotated180DegreesCounterclockwise = 2,
        Rotated270DegreesCounterclockwise = 3,
        Faceup = 4,
        Facedown = 5
    }

    public class SimpleOrientationSensorOrientationChangedEventArgs : EventArgs
    {
        private readonly SimpleOrientation mOrientation;

        internal SimpleOrientationSensorOrientationChangedEventArgs(SimpleOrientation orientation)
        {
            mOrientation = orientation;
        }

        public SimpleOrientation Orientation
        {
            get { return mOrientation; }
        }
    }

    public class SimpleOrientationSensor
    {
        private const string sensorFileSetting = "SIMPLE_ORIENTATION_SENSOR_FILE";
        private const int pollMsPeriod = 100;

        private readonly string mFilePath;

        public event TypedEventHandler<SimpleOrientationSensor, SimpleOrientationSensorOrientationChangedEventArgs> OrientationChanged;

        private SimpleOrientationSensor(string filePath)
        {
            mFilePath = filePath;
            new Thread(PollFile) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Null while the setting is unset or its file does not exist.
        /// </summary>
        public static SimpleOrientationSensor GetDefault()
        {
            string filePath = Environment.GetEnvironmentVariable(sensorFileSetting);
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return null;
            return new SimpleOrientationSensor(filePath);
        }

        public SimpleOrientation GetCurrentOrientation()
        {
            return (SimpleOrientation)Enum.Parse(typeof(SimpleOrientation), File.ReadAllText(mFilePath).Trim());
        }

        private void PollFile()
        {
            SimpleOrientation? lastOrientation = null;
            while (true)
            {
                SimpleOrientation orientation;
                if (TryReadOrientation(out orientation))
                {
                    var handler = OrientationChanged;
                    if (lastOrientation.HasValue && orientation != lastOrientation.Value && handler != null)
                        handler(this, new SimpleOrientationSensorOrientationChangedEventArgs(orientation));
                    lastOrientation = orientation;
                }
                Thread.Sleep(pollMsPeriod);
            }
        }

        /// <summary>
        /// False for a file being written, gone, or holding no orientation name; it is read again
        /// at the next poll.
        /// </summary>
        private bool TryReadOrientation(out SimpleOrientation orientation)
        {
            orientation = SimpleOrientation.NotRotated;
            try
            {
                return Enum.TryParse(File.ReadAllText(mFilePath).Trim(), out orientation);
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
