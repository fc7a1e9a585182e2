// Starts the stand-in for the city's NFS-e web service: servico_ginfes.exe PORT [SECONDS]
// listens on http://127.0.0.1:PORT/ and processes each lot SECONDS after receipt (0 by default).
using System;
using System.Threading;

namespace servico_ginfes
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int porta = args.Length > 0 ? int.Parse(args[0]) : 8085;
            int segundos = args.Length > 1 ? int.Parse(args[1]) : 0;
            new ServicoGinfes(porta, segundos).Inicia();
            Console.WriteLine("servico_ginfes (stand-in) em http://127.0.0.1:" + porta + "/ processando lotes apos " + segundos + " s");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
