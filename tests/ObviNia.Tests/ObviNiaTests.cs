/*
 * Runs the ObviNia card reader under xUnit the way a host would. Each test gets a new reader, and
 * its StringDataInputed handler collects reported card numbers in a list. The Type helper feeds
 * characters one at a time through OnKeyDown and then CheckMessage. The tests cover port support,
 * DeviceException on a closed reader, track 2 parsing, sentinel parameters and ClearMessage.
 */
using System.Collections.Generic;
using System.Linq;
using QuaneRen.Devices;
using QuaneRen.Devices.InputDevices.CardReaders;
using QuaneRen.Devices.IO;
using QuaneRen.Globals;
using Xunit;

namespace ObviNia.Tests
{
    public class ObviNiaTests
    {
        #region Хост

        /// <summary>
        /// xUnit builds a new class instance for every test, so each test starts with an unopened
        /// reader and an empty cards list.
        /// </summary>
        private readonly ICardReader reader = new ObviNia();
        private readonly List<string> cards = new List<string>();

        public ObviNiaTests()
        {
            reader.StringDataInputed += (sender, e) => cards.Add(e.Data);
        }

        /// <summary>
        /// Передаёт символы считывателю, как хост, с проверкой сообщения после каждого
        /// </summary>
        /// <returns>Символы, которые считыватель не принял</returns>
        private string Type(string keys)
        {
            var rejected = "";
            foreach (char key in keys)
            {
                if (!reader.OnKeyDown(key))
                    rejected += key;
                // CheckMessage runs after every key, as in the host loop, so a swipe reported
                // during the check is in cards before the next key.
                reader.CheckMessage();
            }
            return rejected;
        }

        #endregion

        [Fact]
        public void DescribesKeyboardWedgeOnly()
        {
            Assert.True(reader.IsPortSupported(reader.DefaultPort.Type));
            Assert.False(reader.IsPortSupported(PortType.Serial));
        }

        [Fact]
        public void OpensOnKeyboardWedgeOnly()
        {
            Assert.Throws<DeviceException>(() => reader.Open(new Port(PortType.Serial)));
            Assert.False(reader.IsOpened);

            reader.Open(reader.DefaultPort);
            Assert.True(reader.IsOpened);
            reader.Close();

            Assert.False(reader.IsOpened);
            Assert.Throws<DeviceException>(() => reader.OnKeyDown(';'));
            Assert.Throws<DeviceException>(() => reader.CheckMessage());
        }

        [Fact]
        public void ReadsCardNumberOfTrack2()
        {
            reader.Open(reader.DefaultPort);

            // An empty result means every character of the swipe was taken, and only the digits
            // between the start sentinel and '=' are reported.
            Assert.Equal("", Type(";4276550012345678=2512?"));
            Assert.Equal(new[] { "4276550012345678" }, cards);

            // The same swipe typed with the Russian layout active, where the ; and ? keys give ж
            // and ,, is expected to be read as well.
            Type("ж1234567890=99,");
            Assert.Equal("1234567890", cards.Last());

            // Keys outside a swipe are not taken, so they come back to the host.
            Assert.Equal("hello", Type("hello"));

            Type(";1=23?");
            // A one-digit number is not reported, so the count stays at 2.
            Assert.Equal(2, cards.Count);
        }

        [Fact]
        public void ParametersChangeSentinels()
        {
            // Key 4 moves the track 2 start sentinel to '%' before the reader is opened.
            reader.Parameters = new[] { new Parameter(4, "%", ParameterType.Char, 1, "") };
            reader.Open(reader.DefaultPort);

            Type("%5555=1?");

            Assert.Equal(new[] { "5555" }, cards);
            // Setting Parameters is expected to leave the defaults unchanged.
            Assert.Equal("%", reader.GetDefaultParameters(PortType.KeyboardWedge).Single(p => p.Key == 4).StringValue);
        }

        [Fact]
        public void ClearMessageDropsHalfReadSwipe()
        {
            reader.Open(reader.DefaultPort);

            Type(";4276550012345678");
            // The half-read number is discarded, so the trailing "=2512?" does not complete a
            // card.
            reader.ClearMessage();
            Type("=2512?");

            Assert.Empty(cards);
        }
    }
}
