// The stand-in program: starts, on 127.0.0.1, the stand-ins of the outside servers and the device
// that the three components talk to. Each part starts only when its port is given.
//   --engine PORT    payment engine for SIMWrapper (Engine.cs)
//   --gateway PORT   card gateway for LorviRioClearent (Gateway.cs)
//   --terminal PORT  payment terminal for LorviRioPoint (Terminal.cs)
//   --card NUMBER --exp MMYY --name LAST/FIRST   the card presented at the terminal
//   --cancel         the customer cancels at the terminal's next card prompt
using System;
using System.Threading;

namespace StandIns
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var card = new Card();
            int engine = 0, gateway = 0, terminal = 0;
            bool cancel = false;
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : "";
                switch (args[i])
                {
                    case "--engine": engine = int.Parse(value); break;
                    case "--gateway": gateway = int.Parse(value); break;
                    case "--terminal": terminal = int.Parse(value); break;
                    case "--card": card.Number = value; break;
                    case "--exp": card.Exp = value; break;
                    case "--name": card.Name = value; break;
                    case "--cancel": cancel = true; break;
                }
            }
            if (engine > 0)
                new Engine(engine).Start();
            if (gateway > 0)
                new Gateway(gateway, card).Start();
            if (terminal > 0)
                new Terminal(terminal, card) { CancelAtNextPrompt = cancel }.Start();
            Console.WriteLine("Engine {0}, gateway {1}, terminal {2}; card {3} {4} {5}", engine, gateway, terminal, card.Masked, card.Exp, card.Name);
            Console.WriteLine("Stand-ins running on 127.0.0.1; stop with Ctrl+C.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
