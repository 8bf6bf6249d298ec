// Заглушка: замещает типы каркаса устройств QuaneRen (хост-программы, которая загружает драйверы),
// которого нет в репозитории. Здесь только то, что вызывают драйвер ObviNia, пример и тесты.
using System;
using QuaneRen.Devices.IO;
using QuaneRen.Globals;

namespace QuaneRen.Devices
{
    public class DeviceException : Exception
    {
        public DeviceException(string message)
            : base(message)
        {
        }
    }

    public interface IDevice
    {
        Parameter[] GetParameters(PortType portType);

        Parameter[] GetDefaultParameters(PortType portType);
    }

    public interface IDeviceMessage
    {
        bool IsPortSupported(PortType portType);

        bool IsOpened { get; }
    }

    public delegate void StringDataInputedEventHandler(object sender, StringDataInputedEventArgs e);

    public class StringDataInputedEventArgs : EventArgs
    {
        /// <summary>
        /// Введённая строка
        /// </summary>
        public string Data { get; private set; }

        public StringDataInputedEventArgs(string data, bool flag)
        {
            Data = data;
        }
    }
}

namespace QuaneRen.Devices.InputDevices.CardReaders
{
    public interface ICardReader : IDevice, IDeviceMessage
    {
        string DeviceName { get; }

        string DeviceFriendlyName { get; }

        Port DefaultPort { get; }

        PortType[] PortTypes { get; }

        void Open(Port port);

        void Close();

        Parameter[] Parameters { get; set; }

        bool OnKeyDown(char symbol);

        event StringDataInputedEventHandler StringDataInputed;

        void CheckMessage();

        void ClearMessage();
    }
}

namespace QuaneRen.Devices.IO
{
    public enum PortType
    {
        KeyboardWedge,
        Serial
    }

    public class Port
    {
        public PortType Type { get; private set; }

        public Port(PortType type)
        {
            Type = type;
        }
    }

    /// <summary>
    /// Таймауты последовательного порта; клавиатурному порту они не нужны, заглушка их не хранит
    /// </summary>
    public class SerialTimeouts
    {
        public SerialTimeouts(int readInterval, int readMultiplier, int readConstant, int writeMultiplier, int writeConstant)
        {
        }
    }
}

namespace QuaneRen.Globals
{
    public enum ParameterType
    {
        Char
    }

    public class Parameter
    {
        public int Key { get; private set; }

        public string StringValue { get; private set; }

        public Parameter(int key, string value, ParameterType type, int length, string description)
        {
            Key = key;
            StringValue = value;
        }
    }
}
