using System;
using System.Linq;
using System.Text;
using QuaneRen.Devices.InputDevices.CardReaders;
using QuaneRen.Globals;

namespace Example
{
    /// <summary>
    /// Роль хоста: создаёт драйвер, открывает его, передаёт ему символы со стандартного ввода и печатает номера карт
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            ICardReader reader = new ObviNia.ObviNia();
            Console.WriteLine(reader.DeviceFriendlyName);

            // Сохранённые настройки вида КЛЮЧ=СИМВОЛ, например 4=% для начала 2 дорожки (en)
            reader.Parameters = args
                .Select(arg => arg.Split('=', 2))
                .Select(pair => new Parameter(int.Parse(pair[0]), pair[1], ParameterType.Char, 1, ""))
                .ToArray();

            reader.StringDataInputed += (sender, e) => Console.WriteLine("card: " + e.Data);
            reader.Open(reader.DefaultPort);

            string line;
            // ReadLine gives null at end of input, which ends the loop; it strips line breaks, so
            // they never reach the reader.
            while ((line = Console.ReadLine()) != null)
            {
                var keys = new StringBuilder();
                foreach (char symbol in line)
                {
                    // Symbols the reader does not take are returned as false and echoed as
                    // ordinary keys.
                    if (!reader.OnKeyDown(symbol))
                        keys.Append(symbol);
                    // Called after every symbol, in the same order the tests use.
                    reader.CheckMessage();
                }
                // A line the reader took whole prints nothing.
                if (keys.Length > 0)
                    Console.WriteLine("keys: " + keys);
            }

            reader.Close();
        }
    }
}
