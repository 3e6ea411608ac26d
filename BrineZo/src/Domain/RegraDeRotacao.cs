using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrineZo.Domain
{
    /// <summary>
    /// Regra de rotação de uma peça: como ela pode girar no encaixe.
    /// </summary>
    public class RegraDeRotacao
    {
        public ModoDeRotacao Modo { get; set; }

        /// <summary>
        /// Só vale no modo <see cref="ModoDeRotacao.SegueOSentido"/>. Permite também o invertido
        /// (giro de 180°) além do sentido da seta.
        /// </summary>
        public bool PodeInverter { get; set; }

        /// <summary>
        /// Margem em torno da seta, em graus (0 = exatamente a seta).
        /// </summary>
        public double ToleranciaGraus { get; set; }

        /// <summary>
        /// Passo entre as rotações dentro da margem, em graus (0 = só os extremos da margem).
        /// </summary>
        public double PassoGraus { get; set; }

        /// <summary>
        /// Para onde aponta o lado da peça marcado com a seta, em sentido trigonométrico
        /// (graus; 0 = leste, 90 = norte). Null significa que não há seta: nesse caso
        /// assume-se o sentido horizontal.
        /// </summary>
        public double? AnguloDaSetaGraus { get; set; }

        /// <summary>
        /// Descrição curta da regra, em uma linha.
        /// </summary>
        public string Descrever()
        {
            switch (Modo)
            {
                case ModoDeRotacao.Livre:
                    return "livre";
                case ModoDeRotacao.SegueOSentido:
                    string texto = "segue o sentido" + (PodeInverter ? ", pode inverter" : ", sem inverter");
                    if (ToleranciaGraus > 0)
                    {
                        texto += ", ±" + ToleranciaGraus.ToString("0.##", CultureInfo.InvariantCulture) + "°";
                        if (PassoGraus > 0)
                            texto += " de " + PassoGraus.ToString("0.##", CultureInfo.InvariantCulture)
                                + "° em " + PassoGraus.ToString("0.##", CultureInfo.InvariantCulture) + "°";
                    }
                    // Sem seta assume-se o sentido horizontal; o texto avisa isso.
                    texto += AnguloDaSetaGraus.HasValue
                        ? ", seta a " + AnguloDaSetaGraus.Value.ToString("0.#", CultureInfo.InvariantCulture) + "°"
                        : ", SEM SETA (assumido horizontal)";
                    return texto;
                default:
                    return "configuração geral";
            }
        }

        /// <summary>
        /// Menor passo entre as rotações dentro da margem, em graus.
        /// </summary>
        public const double MenorPassoGraus = 0.5;

        /// <summary>
        /// Ângulos (°) em que a peça pode ser posicionada, respeitando a regra dela. Sem regra
        /// específica, usa as rotações gerais; no modo livre, o passo geral da configuração.
        /// </summary>
        public static List<double> AngulosDaPeca(RegraDeRotacao regra, ConfiguracaoDeNesting config, IReadOnlyList<double> rotacoesGerais)
        {
            // Without a rule, or in ConfiguracaoGeral mode, returns a copy of the general rotations. A
            // null rotacoesGerais throws here.
            if (regra == null || regra.Modo == ModoDeRotacao.ConfiguracaoGeral)
            {
                return rotacoesGerais.ToList();
            }

            var angulos = new List<double>();

            if (regra.Modo == ModoDeRotacao.Livre)
            {
                // Livre segue o passo que o usuário escolheu na tela.
                double passoLivre = config != null && config.PassoRotacaoLivreGraus > 0 ? config.PassoRotacaoLivreGraus : 15.0;
                // The bound sits just under 360 so that accumulated rounding never adds 360, which
                // is the same as 0. A step of 15 gives 24 angles, from 0 to 345.
                for (double a = 0.0; a < 359.999999999; a += passoLivre)
                {
                    Adicionar(angulos, a);
                }
                // With a positive step the first pass always adds 0. This only guarantees the list
                // is never empty.
                if (angulos.Count == 0) angulos.Add(0.0);
                return angulos;
            }

            // Gira a peça para que a seta fique alinhada ao sentido do material.
            double sentido = config != null ? config.SentidoDoMaterialGraus : 90.0;
            // Example: material direction 90 and arrow at 30 give a base of 60. With inversion,
            // 240 is added as well.
            double horarioBase = sentido - regra.AnguloDaSetaGraus.GetValueOrDefault();  // sem seta = peça horizontal
            var bases = new List<double> { horarioBase };
            if (regra.PodeInverter) bases.Add(horarioBase + 180.0);

            // A negative margin is treated as zero, which leaves only the base angles.
            double tolerancia = Math.Max(0.0, regra.ToleranciaGraus);

            // Passo entre as rotações: o do campo, com o mínimo de MenorPassoGraus. 0 = só os extremos.
            double passo = regra.PassoGraus;

            foreach (double bruto in bases)
            {
                Adicionar(angulos, bruto);
                if (tolerancia <= 0) continue;

                if (passo > 0)
                {
                    // Example: margin 10 and step 3 give base ±3, ±6 and ±9; the edge at 10 is not
                    // reached. A step of 0.2 is raised to 0.5. The 1e-9 keeps a division like 9/3
                    // from landing just below 3.
                    int passos = (int)Math.Floor(tolerancia / Math.Max(MenorPassoGraus, passo) + 1e-9);
                    for (int i = 1; i <= passos; i++)
                    {
                        Adicionar(angulos, bruto + i * Math.Max(MenorPassoGraus, passo));
                        Adicionar(angulos, bruto - i * Math.Max(MenorPassoGraus, passo));
                    }
                }
                else
                {
                    // With a step of 0, only the base and the two ends of the margin are added.
                    Adicionar(angulos, bruto - tolerancia);
                    Adicionar(angulos, bruto + tolerancia);
                }
            }

            return angulos;
        }

        private static void Adicionar(List<double> angulos, double angulo)
        {
            // Normaliza 0..360 e arredonda para colapsar ângulos quase iguais.
            double normalizado = angulo % 360.0;
            // C# % keeps the sign, so negative angles are shifted up; -5 becomes 355.
            if (normalizado < 0) normalizado += 360.0;
            normalizado = Math.Round(normalizado, 2);
            // Rounding can turn 359.996 into 360.00, which is folded back to 0.
            if (normalizado >= 360.0) normalizado -= 360.0;
            // Angles within 0.005 of one already in the list are dropped. The first one added
            // wins, so the base angle comes first.
            if (!angulos.Any(a => Math.Abs(a - normalizado) < 0.005))
            {
                angulos.Add(normalizado);
            }
        }
    }
}
