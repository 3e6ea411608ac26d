// STAND-IN: roda o servidor de licenças de mentira (ServidorQueRecusa), que recusa todo pedido.
// Uso: mono ServidorDeLicencas.exe [porta]   (padrão 8765; Enter para parar)
using System;

namespace ServidorDeLicencas
{
    static class Program
    {
        static int Main(string[] args)
        {
            int porta = args.Length > 0 ? int.Parse(args[0]) : 8765;
            using (var servidor = new ServidorQueRecusa(porta))
            {
                Console.WriteLine("Servidor de licenças (stand-in, recusa tudo) em " + servidor.Endereco);
                Console.WriteLine("Aponte ConfiguracaoLicenciamento.UrlServidor para esse endereço. Enter para parar.");
                Console.ReadLine();
            }
            return 0;
        }
    }
}
