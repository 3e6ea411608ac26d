using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace BridaRix.Domain.Consumo
{
    /// <summary>
    /// Um material de corte do PCP — uma linha da tabela.
    /// Casado com o enfesto pelo Codigo do item, não pelo nome.
    /// </summary>
    public class MaterialDeCorte
    {
        /// <summary>Espaçamento padrão entre peças (mm).</summary>
        public const double EspacamentoPadraoMm = 2.0;

        /// <summary>Quantidade limite de camadas de um material.</summary>
        public const int CamadasMaximas = 50;

        /// <summary>
        /// Buscar compares this trimmed and ignoring case, so " ab1" and "AB1" find the same
        /// material.
        /// </summary>
        public string Codigo { get; set; }
        public string Descricao { get; set; }
        public double LarguraMm { get; set; }
        public string Observacao { get; set; }

        /// <summary>Rolos em estoque (opcional). Se vazio, a busca assume estoque infinito de rolos.</summary>
        public int? RolosDisponiveis { get; set; }

        /// <summary>Ancoragem (mm) do material. Nulo = não informada.</summary>
        public double? AncoragemMm { get; set; }

        /// <summary>
        /// Material que ainda não teve rotações, espaçamento, camadas e ancoragem configurados
        /// (vieram do padrão). Ao configurar, vira falso.
        /// </summary>
        public bool PendenteDeConfiguracao { get; set; }

        public string Unidade { get; set; }

        /// <summary>De onde veio este material — rótulo curto da fonte.</summary>
        public string ImportadoDe { get; set; }

        /// <summary>Espaçamento entre peças deste material (mm).</summary>
        public double EspacamentoMm { get; set; } = EspacamentoPadraoMm;

        /// <summary>Rotações que a busca pode usar no encaixe deste material (graus, 0–360).</summary>
        public List<double> RotacoesGraus { get; set; } = RotacoesPadrao();

        /// <summary>Quantidade de camadas do material.</summary>
        public int Camadas { get; set; } = 1;

        /// <summary>Rotações padrão: 0 e 180 graus.</summary>
        public static List<double> RotacoesPadrao() => new List<double> { 0, 180 };

        public static string RotacoesParaTexto(IEnumerable<double> rotacoes)
        {
            // pt-BR gives a decimal comma, the same culture TentarLerRotacoes reads, so the text
            // reads back as the same angles. "0.##" keeps up to two decimals, so 22.5 becomes
            // "22,5".
            var cultura = new CultureInfo("pt-BR");
            return string.Join("; ", (rotacoes ?? Enumerable.Empty<double>()).Select(r => r.ToString("0.##", cultura)));
        }

        /// <summary>Lê o texto de rotações. Aceita ';' e espaço como separador, com vírgula decimal.</summary>
        public static bool TentarLerRotacoes(string texto, out List<double> rotacoes)
        {
            rotacoes = new List<double>();
            var cultura = new CultureInfo("pt-BR");
            // Runs of ';' and whitespace count as one separator and empty pieces are dropped, so
            // "0;; 180 " reads as two angles. Null text reads as empty.
            foreach (var parte in Regex.Split(texto ?? "", @"[;\s]+").Where(p => p.Length > 0))
            {
                // The comma is decimal, so "90,5" is one angle of 90.5, not two angles. 360 is
                // rejected because it equals 0. One bad piece fails the whole text.
                if (!double.TryParse(parte, NumberStyles.Float, cultura, out var angulo)
                    || angulo < 0 || angulo >= 360)
                {
                    // On false the out list may still hold the angles read before the bad piece,
                    // so go only by the return value.
                    return false;
                }

                // Repeats are dropped and first order is kept: "0; 180; 0" gives [0, 180].
                if (!rotacoes.Contains(angulo))
                {
                    rotacoes.Add(angulo);
                }
            }

            // Empty or blank text returns false, so this parser never yields an empty rotation
            // list.
            return rotacoes.Count > 0;
        }
    }

    /// <summary>
    /// Cadastro de espaçamento e rotações dos materiais.
    /// </summary>
    public class CadastroDeMateriais
    {
        /// <summary>Quem gravou por último.</summary>
        public string AlteradoPor { get; set; }

        /// <summary>Quando foi gravado.</summary>
        public string AlteradoEm { get; set; }

        /// <summary>Versão da estrutura do csv do cadastro.</summary>
        public int VersaoCadastro { get; set; } = 1;
        public List<MaterialDeCorte> Materiais { get; set; } = new List<MaterialDeCorte>();

        public MaterialDeCorte Buscar(string codigo)
        {
            if (string.IsNullOrWhiteSpace(codigo))
            {
                return null;
            }

            // Materiais pode ser null num cadastro desserializado.
            return (Materiais ?? new List<MaterialDeCorte>()).FirstOrDefault(
                m => string.Equals(m.Codigo?.Trim(), codigo.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }
}
