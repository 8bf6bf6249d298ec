/*
 * Collects keyboard-wedge keystrokes from a magnetic card reader into a shared buffer and extracts
 * the track-2 text that comes before the separator. OnKeyDown works only after Open and passes
 * each character to AddToBuffer, which keeps it only once a track-2 start character has begun the
 * buffer. CheckMessage is called separately: it waits for an end character, cuts out the text
 * between the start character and the first separator, raises StringDataInputed with it and
 * empties the buffer. The five framing characters can be read and replaced through Parameters, and
 * Close and ClearMessage discard any partial input.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaneRen.Devices;
using QuaneRen.Devices.InputDevices.CardReaders;
using QuaneRen.Devices.IO;
using QuaneRen.Globals;

namespace ObviNia
{
    public class ObviNia : ICardReader
    {
        #region Параметры и переменные

        /// <summary>
        /// Each framing character has a Latin and a Russian variant because the wedge types through
        /// the active keyboard layout: 'ж' and ',' are what the ';' and '?' keys produce under the
        /// standard Russian layout.
        /// </summary>
        protected char Track2StartEn = ';';
        protected char Track2StartRu = 'ж';
        protected char TrackSeparator = '=';
        protected char TrackEndEn = '?';
        protected char TrackEndRu = ',';

        protected Port Port;
        protected bool IsOpen;
        protected SerialTimeouts Timeouts;

        /// <summary>
        /// Holds the characters of the swipe in progress. Every access locks on it because
        /// keystrokes and CheckMessage may arrive from different callers.
        /// </summary>
        protected StringBuilder Buffer = new StringBuilder();

        /// <summary>
        /// These numbers are the Parameter keys. The Parameters setter matches on these values, not
        /// on the order of the list.
        /// </summary>
        protected enum SettingsParameter
        {
            Track2StartRu = 1,
            TrackEndEn = 2,
            TrackSeparator = 3,
            Track2StartEn = 4,
            TrackEndRu = 5
        }

        #endregion

        #region Constructor

        public ObviNia()
        {
            Timeouts = new SerialTimeouts(0, 0, 100, 0, 0);
        }

        #endregion

        #region Буфер получаемых данных

        /// <summary>
        /// Очищает буфер получаемых данных
        /// </summary>
        protected void ClearBuffer()
        {
            lock (Buffer)
                Buffer.Remove(0, Buffer.Length);
        }

        /// <summary>
        /// Принять символ
        /// </summary>
        /// <param name="symbol">Полученный символ</param>
        /// <returns>Символ заноситься в буфер. Пакет найден</returns>
        protected bool AddToBuffer(char symbol)
        {
            lock (Buffer)
            {
                // A symbol is kept when it is itself a start character or the buffer already
                // begins with one. Anything else returns false, so the caller learns the keystroke
                // was not part of a swipe.
                if (Port.Type == PortType.KeyboardWedge && 
                    (symbol == Track2StartEn ||
                    (Buffer.Length > 0 && Buffer[0] == Track2StartEn)) ||
                    (symbol == Track2StartRu ||
                    (Buffer.Length > 0 && Buffer[0] == Track2StartRu)))
                {
                    Buffer.Append(symbol);
                    return true;
                }
                return false;
            }
        }

        #endregion

        #region ICardReader Members

        public virtual string DeviceName
        {
            get { return "85D49646-31EB-4673-2E5E-0A6F52B26C0A"; }
        }

        public virtual string DeviceFriendlyName
        {
            get { return "Считыватель Birch"; }
        }

        public Port DefaultPort { get { return new Port(PortType.KeyboardWedge); } }

        public PortType[] PortTypes { get { return new[] { PortType.KeyboardWedge }; } }

        public virtual void Open(Port port)
        {
            // Port is stored before the type check, so a rejected port still ends up in Port.
            // IsOpen stays false in that case, and later OnKeyDown and CheckMessage calls throw.
            Port = port;

            switch (port.Type)
            {
                case PortType.KeyboardWedge:
                    break;
                default:
                    throw new DeviceException("Некорректный тип порта для устройства.");

            }

            IsOpen = true;
            // Starting with an empty buffer keeps characters left over from an earlier session out
            // of the first message.
            ClearBuffer();
        }

        public void Close()
        {
            IsOpen = false;
            ClearBuffer();
        }

        public virtual Parameter[] Parameters
        {
            get
            {
                return new List<Parameter>
                       	{
                       		new Parameter((int) SettingsParameter.Track2StartEn, Track2StartEn.ToString(),
                       		              ParameterType.Char, 1, "Начало 2 дорожки (en)"),
                       		new Parameter((int) SettingsParameter.Track2StartRu, Track2StartRu.ToString(),
                       		              ParameterType.Char, 1, "Начало 2 дорожки (ru)"),
                       		new Parameter((int) SettingsParameter.TrackSeparator, TrackSeparator.ToString(), ParameterType.Char,
                       		              1, "Символ разделителя"),
                       		new Parameter((int) SettingsParameter.TrackEndEn, TrackEndEn.ToString(), ParameterType.Char, 1,
                       		              "Конец дорожки (en)"),
                       		new Parameter((int) SettingsParameter.TrackEndRu, TrackEndRu.ToString(), ParameterType.Char, 1,
                       		              "Конец дорожки (ru)")
                       	}.ToArray();
            }
            set
            {
                // Keys that are not in SettingsParameter are ignored. Each value takes only its
                // first character, so "ab" sets 'a', and an empty StringValue makes the indexer
                // throw.
                foreach (Parameter parameter in value)
                {
                    switch (parameter.Key)
                    {
                        case (int) SettingsParameter.Track2StartEn:
                            Track2StartEn = parameter.StringValue[0];
                            break;
                        case (int) SettingsParameter.Track2StartRu:
                            Track2StartRu = parameter.StringValue[0];
                            break;
                        case (int) SettingsParameter.TrackSeparator:
                            TrackSeparator = parameter.StringValue[0];
                            break;
                        case (int) SettingsParameter.TrackEndEn:
                            TrackEndEn = parameter.StringValue[0];
                            break;
                        case (int) SettingsParameter.TrackEndRu:
                            TrackEndRu = parameter.StringValue[0];
                            break;
                    }
                }
            }
        }

        public bool OnKeyDown(char symbol)
        {
            if (!IsOpen)
                throw new DeviceException("Устройство не открыто.");

            // Open already rejects other port types, so this guard only matters if Port is changed
            // by a subclass.
            if (Port.Type != PortType.KeyboardWedge)
                return false;

            return AddToBuffer(symbol);
        }

        public event StringDataInputedEventHandler StringDataInputed;

        protected void OnStringDataInputed(string message)
        {
            var args = new StringDataInputedEventArgs(message, false);
            if (StringDataInputed != null)
                StringDataInputed(this, args);
        }

        public void CheckMessage()
        {
            if (!IsOpen)
                throw new DeviceException("Устройство не открыто.");

            lock (Buffer)
            {
                // A buffer that does not begin with a start character can never form a message, so
                // it is discarded whole.
                if (Buffer.Length > 0 && Buffer[0] != Track2StartEn && Buffer[0] != Track2StartRu)
                {
                    Buffer.Remove(0, Buffer.Length);
                    return;
                }

                // The last character is not an end character yet, so the swipe is still arriving
                // and the buffer is kept for a later call.
                if (Buffer.Length > 0 && Buffer[Buffer.Length - 1] != TrackEndEn && Buffer[Buffer.Length - 1] != TrackEndRu)
                    return;

                string str = Buffer.ToString();
                int separatorIndex = str.IndexOf(TrackSeparator);

                // Index 0 is the start character, so fewer than two data characters gives an index
                // below 3. An empty buffer also lands here, because IndexOf returns -1 and the
                // buffer is simply cleared.
                if (separatorIndex < 3)
                {
                    Buffer.Remove(0, Buffer.Length);
                    return;
                }

                // For example, ";1234=5678?" has its separator at 5, so Substring(1, 4) yields
                // "1234" and the data after the separator is dropped.
                str = str.Substring(1, separatorIndex - 1);
                Buffer.Remove(0, Buffer.Length);

                // The event is raised while the lock is held, so handlers run before any other
                // caller can touch the buffer.
                OnStringDataInputed(str);
            }

            // The buffer is empty by now, so this second pass falls into the separator check with
            // -1, clears, and returns without recursing further.
            CheckMessage();
        }

        public void ClearMessage()
        {
            lock (Buffer)
                Buffer.Remove(0, Buffer.Length);
        }

        #endregion

        #region IDevice Members

        /// <summary>
        /// Returns the current framing characters, not fixed defaults, and portType is not
        /// consulted. After the Parameters setter runs, GetDefaultParameters therefore reports the
        /// changed values.
        /// </summary>
        public virtual Parameter[] GetParameters(PortType portType)
        {
            return new List<Parameter>
                       	{
                       		new Parameter((int) SettingsParameter.Track2StartEn, Track2StartEn.ToString(),
                       		              ParameterType.Char, 1, "Начало 2 дорожки (en)"),
                       		new Parameter((int) SettingsParameter.Track2StartRu, Track2StartRu.ToString(),
                       		              ParameterType.Char, 1, "Начало 2 дорожки (ru)"),
                       		new Parameter((int) SettingsParameter.TrackSeparator, TrackSeparator.ToString(), ParameterType.Char,
                       		              1, "Символ разделителя"),
                       		new Parameter((int) SettingsParameter.TrackEndEn, TrackEndEn.ToString(), ParameterType.Char, 1,
                       		              "Конец дорожки (en)"),
                       		new Parameter((int) SettingsParameter.TrackEndRu, TrackEndRu.ToString(), ParameterType.Char, 1,
                       		              "Конец дорожки (ru)")
                       	}.ToArray();
        }

        public Parameter[] GetDefaultParameters(PortType portType)
        {
            return GetParameters(portType);
        }

        #endregion

        #region IDeviceMessage Members

        public bool IsPortSupported(PortType portType)
        {
            // Only KeyboardWedge is listed in PortTypes, so this returns true for that type alone.
            return PortTypes.Any(thisPortType => thisPortType == portType);
        }

        public bool IsOpened
        {
            get { return IsOpen; }
        }

        #endregion
    }
}
