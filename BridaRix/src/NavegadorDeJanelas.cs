using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;

namespace BridaRix
{
    /// <summary>
    /// Abre as janelas do add-in sem travar o Corel. Uma janela raiz (Projetos, Produção...) abre
    /// uma vez só: pedir de novo apenas traz a que já está aberta para a frente. As filhas abrem
    /// sobre a janela dona, sem ser modais, e avisam a dona quando fecham.
    /// </summary>
    public static class NavegadorDeJanelas
    {
        // As raízes abertas, pelo título pedido (ou, sem título, pelo tipo da janela).
        private static readonly Dictionary<string, Window> Raizes = new Dictionary<string, Window>();

        /// <summary>A última janela aberta ou trazida para a frente por aqui; null quando ela fechou.</summary>
        public static Window Atual { get; private set; }

        /// <summary>
        /// Abre a janela raiz criada por <paramref name="criar"/>. Se a mesma raiz já está aberta,
        /// só a ativa e devolve false. <paramref name="aoFechar"/> roda quando a janela fecha.
        /// </summary>
        public static bool AbrirRaiz(Func<Window> criar, Action aoFechar = null, string titulo = null)
        {
            if (criar == null) throw new ArgumentNullException(nameof(criar));

            if (titulo != null && Raizes.TryGetValue(titulo, out Window aberta))
            {
                Ativar(aberta);
                return false;
            }

            Window janela = criar();
            if (janela == null) return false;
            string chave = titulo ?? janela.GetType().FullName;
            if (Raizes.TryGetValue(chave, out aberta))
            {
                // A nova instância nunca é mostrada: vale a que já está na tela.
                janela.Close();
                Ativar(aberta);
                return false;
            }

            Raizes[chave] = janela;
            janela.Closed += (s, e) =>
            {
                Raizes.Remove(chave);
                if (Atual == janela) Atual = null;
                aoFechar?.Invoke();
            };

            // Sem dona WPF, a raiz fica presa à janela principal do Corel.
            IntPtr corel = JanelaPrincipalDoCorel();
            if (corel != IntPtr.Zero) new WindowInteropHelper(janela).Owner = corel;

            Atual = janela;
            janela.Show();
            return true;
        }

        /// <summary>Abre a janela filha sobre <paramref name="dono"/>, sem ser modal.</summary>
        public static void Abrir(Window janela, Window dono, Action aoFechar = null)
        {
            if (janela == null) throw new ArgumentNullException(nameof(janela));

            if (dono != null && dono.IsVisible && !ReferenceEquals(dono, janela))
            {
                janela.Owner = dono;
                janela.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                IntPtr corel = JanelaPrincipalDoCorel();
                if (corel != IntPtr.Zero) new WindowInteropHelper(janela).Owner = corel;
            }

            janela.Closed += (s, e) =>
            {
                // Ao voltar, a dona passa a ser a atual.
                if (Atual == janela) Atual = dono;
                aoFechar?.Invoke();
            };

            Atual = janela;
            janela.Show();
        }

        /// <summary>A janela principal do CorelDRAW (o add-in roda dentro do processo dele); zero se não houver.</summary>
        public static IntPtr JanelaPrincipalDoCorel()
        {
            try
            {
                using (Process processo = Process.GetCurrentProcess())
                    return processo.MainWindowHandle;
            }
            catch (Exception)
            {
                return IntPtr.Zero;
            }
        }

        private static void Ativar(Window janela)
        {
            if (janela.WindowState == WindowState.Minimized) janela.WindowState = WindowState.Normal;
            janela.Activate();
            Atual = janela;
        }
    }
}
