using System.Globalization;

namespace BridaRix.Domain
{
    /// <summary>
    /// Os giros que o desenho aceita ao ser encaixado.
    /// </summary>
    public class RotacaoNoEncaixe
    {
        /// <summary>Solto em qualquer ângulo.</summary>
        public const string ModoLivre = "Livre";
        /// <summary>Segue o sentido do material; se <see cref="PodeInverter"/>, também invertido.</summary>
        public const string ModoSegueOSentido = "SegueOSentido";

        /// <summary><see cref="ModoLivre"/> ou <see cref="ModoSegueOSentido"/>.</summary>
        public string Modo { get; set; }
        /// <summary>Se a peça pode ser invertida no encaixe.</summary>
        public bool PodeInverter { get; set; }
        /// <summary>A folga do giro, em graus. 0 = nada de folga.</summary>
        public double ToleranciaGraus { get; set; }
        /// <summary>O passo do giro dentro da folga, em graus. 0 = sem passo próprio.</summary>
        public double PassoGraus { get; set; }

        /// <summary>Cópia (para editar sem mexer na ficha até o usuário confirmar).</summary>
        public RotacaoNoEncaixe Copiar() => new RotacaoNoEncaixe
        {
            Modo = Modo,
            PodeInverter = PodeInverter,
            ToleranciaGraus = ToleranciaGraus,
            PassoGraus = PassoGraus
        };

        /// <summary>Frase curta para o relatório do diagnóstico.</summary>
        public string Descrever()
        {
            // The mode comparison is exact and case-sensitive. A null or unknown mode falls
            // through to "configuração geral".
            if (Modo == ModoLivre)
            {
                return "livre";
            }

            if (Modo == ModoSegueOSentido)
            {
                string texto = "segue o sentido do material" + (PodeInverter ? ", pode inverter" : ", sem inverter");
                // The step is shown only inside a tolerance above zero. For example, tolerance 5
                // and step 2.5 give "..., ±5° de 2,5° em 2,5°".
                if (ToleranciaGraus > 0)
                {
                    // Fixed to pt-BR so the decimal comma appears whatever the machine's culture
                    // is.
                    var ptBr = CultureInfo.GetCultureInfo("pt-BR");
                    texto += ", ±" + ToleranciaGraus.ToString("0.##", ptBr) + "°";
                    if (PassoGraus > 0)
                    {
                        texto += " de " + PassoGraus.ToString("0.##", ptBr) + "° em " + PassoGraus.ToString("0.##", ptBr) + "°";
                    }
                }

                return texto;
            }

            return "configuração geral";
        }
    }
}
