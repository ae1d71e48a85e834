/*
 * Wraps one camera setting as a value with optional getter and setter delegates, an optional
 * auto-mode switch, and range and support flags. A provider wires the delegates, and without them
 * reads fall back to default(T) or false while writes are ignored.
 */
using System;

namespace ObmeRel.Camera
{
    public class CameraProperty<T>
    {
        public Action<T> WriteValue { get; set; }

        public Func<T> ReadValue { get; set; }

        public Action<bool> WriteAutoValue { get; set; }

        public Func<bool> ReadAutoValue { get; set; }

        public bool IsSupported { get; set; }

        public T Minimum { get; set; }

        public T Maximum { get; set; }

        public T Value
        {
            get
            {
                Func<T> readValue = ReadValue;
                // Copies the delegate to a local before the null check, so a concurrent reset to
                // null cannot strike between the check and the call.
                return readValue != null ? readValue() : default(T);
            }
            set
            {
                WriteValue?.Invoke(value);
            }
        }

        public bool CanAuto { get; set; }

        public bool IsAuto
        {
            get
            {
                // Reports false when no auto reader is attached.
                return ReadAutoValue?.Invoke() ?? false;
            }
            set
            {
                WriteAutoValue?.Invoke(value);
            }
        }

        public CameraProperty()
        {
            Value = default(T);
            IsSupported = false;
        }
    }
}
