using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using SoltaLor.Services;
using SoltaLor.Services.Interfaces;

namespace SoltaLor.Helpers
{
    /// <summary>
    /// Chama uma função exportada pela DLL nativa do eCut (eCut25x64.dll) instalada na máquina.
    /// The DLL is looked for beside the add-in first and then on the Windows search path. When it
    /// or the function is missing, the user is told through the notifier and nothing is called.
    /// </summary>
    public static class EcutLauncherNativo
    {
        private const string NomeDaDll = "eCut25x64.dll";

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void FuncaoSemParametros();

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string caminho);

        [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr modulo, string nomeDaFuncao);

        /// <summary>
        /// Calls the exported function named entrada, which takes no arguments.
        /// </summary>
        public static void Chamar(string entrada)
        {
            INotificador notificador = DockerUI.ServiceProvider?.GetService<INotificador>() ?? new NotificadorPadrao();

            string caminhoAoLado = Path.Combine(Constants.PastaDoAddon, NomeDaDll);
            IntPtr modulo = LoadLibrary(File.Exists(caminhoAoLado) ? caminhoAoLado : NomeDaDll);
            if (modulo == IntPtr.Zero)
            {
                notificador.Aviso($"Não encontrei a {NomeDaDll} nesta máquina (erro {Marshal.GetLastWin32Error()}).\nInstale o eCut pra usar este botão.");
                return;
            }

            IntPtr funcao = GetProcAddress(modulo, entrada);
            if (funcao == IntPtr.Zero)
            {
                notificador.Aviso($"A {NomeDaDll} não tem a função '{entrada}'.");
                return;
            }

            var chamada = (FuncaoSemParametros)Marshal.GetDelegateForFunctionPointer(funcao, typeof(FuncaoSemParametros));
            chamada();
        }
    }
}
