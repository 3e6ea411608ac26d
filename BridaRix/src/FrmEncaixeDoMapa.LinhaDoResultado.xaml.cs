/*
 * Turns per-material nesting results into display rows for the results grid, with numbers
 * formatted through the shared PtBr culture. DeMaterial builds the main row for a material's joint
 * layout on the roll, summarizing layers, complementary cut and offcut plates in its text.
 * DeRetalho builds an indented child row for one offcut plate, marked as outside roll consumption.
 * Both rows carry the layout, width and origins so a selected row can be shown or traced back.
 */
using System;
using System.Linq;
using System.Windows;
using BridaRix.Domain.Consumo;

namespace BridaRix
{
    public partial class FrmEncaixeDoMapa : Window
    {
        public partial class LinhaDoResultado
        {
            /// <summary>
            /// Layer count used with the layout; offcut rows are always one layer, while material
            /// rows copy the material's count.
            /// </summary>
            public int Camadas { get; set; } = 1;

            public static LinhaDoResultado DeRetalho(ResultadoDoMaterial m, EncaixeEmRetalho r)
            {
                // Offcut rows show the placed-piece count as both requested and fitted pieces,
                // since the plate holds exactly what was placed.
                int posicionadas = r.Encaixe.Resultado.Posicionadas.Count;
                // A blank plate note adds nothing; otherwise it is appended as " (note)" after the
                // plate dimensions.
                string observacao = string.IsNullOrWhiteSpace(r.Placa.Observacao) ? "" : " (" + r.Placa.Observacao + ")";
                return new LinhaDoResultado
                {
                    Codigo = m.Codigo,
                    Faca = "   ↳ retalho " + r.Rotulo + " - placa " + r.Placa.Medidas + observacao,
                    Pecas = posicionadas.ToString("N0", PtBr),
                    Encaixadas = posicionadas.ToString("N0", PtBr),
                    MlPcp = "",
                    MlCalculado = "retalho",
                    Diferenca = "",
                    Aproveitamento = r.Encaixe.Aproveitamento.ToString("P1", PtBr),
                    Tempo = "",
                    Mensagem = "Placa de retalho do almoxarifado - não entra no consumo do rolo.",
                    Situacao = SituacaoDoEncaixe.NaoAvaliado,
                    Titulo = (m.Codigo + " " + m.Material).Trim() + " · retalho " + r.Rotulo + " (" + r.Placa.Medidas + ")",
                    Encaixe = r.Encaixe,
                    LarguraMm = r.Encaixe.LarguraMm,
                    Camadas = 1,
                    Origens = m.Origens
                };
            }

            public static LinhaDoResultado DeMaterial(ResultadoDoMaterial m)
            {
                // Offcuts count only when the list is non-null and non-empty, which guards every
                // later use of Retalhos.
                bool temRetalhos = m.Retalhos != null && m.Retalhos.Count > 0;
                string enfesto = m.Camadas > 1 ? string.Format(", enfesto {0} camadas", m.Camadas) : "";
                string complementar = m.PecasComplemento > 0 ? " + corte complementar 1 camada" : "";
                string retalhos = temRetalhos ? " + retalhos " + PlacaDeRetalho.Descrever(m.Retalhos.Select(r => r.Placa), true) : "";

                // For example, 120 pieces, 3 layers and 5 complementary pieces read "120 ×3 + 5";
                // a single layer and no complement give just "120".
                string pecas = m.Pecas.ToString("N0", PtBr)
                    + (m.Camadas > 1 ? string.Format(" ×{0}", m.Camadas) : "")
                    + (m.PecasComplemento > 0 ? " + " + m.PecasComplemento.ToString("N0", PtBr) : "");

                // Fitted counts stay a dash unless a consumption was calculated, so an unevaluated
                // material shows no partial numbers.
                string encaixadas = "—";
                if (m.MlCalculado.HasValue)
                {
                    encaixadas = m.Encaixadas.ToString("N0", PtBr)
                        + (m.PecasComplemento > 0 ? " + " + m.EncaixadasComplemento.ToString("N0", PtBr) : "")
                        + (m.PecasEmRetalhos > 0 ? " (" + m.PecasEmRetalhos.ToString("N0", PtBr) + " em retalhos)" : "");
                }

                LinhaDoResultado linha = new LinhaDoResultado();
                linha.Codigo = m.Codigo;
                linha.Faca = string.Format("▶ {0} - encaixe conjunto ({1} faca(s), largura {2} mm", m.Material, m.Facas, m.LarguraMm.ToString("0", PtBr))
                    + enfesto + complementar + retalhos + ")";
                linha.Pecas = pecas;
                linha.Encaixadas = encaixadas;
                linha.MlPcp = UnidadesDeConsumo.Mostrar(m.MlPcp, m.Unidade, m.LarguraMm, "0.0000");
                linha.MlCalculado = m.MlCalculado.HasValue ? UnidadesDeConsumo.Mostrar(m.MlCalculado.Value, m.Unidade, m.LarguraMm, "0.0000") : "—";
                // The three format sections pick positive, negative and zero, so 0.053 shows as
                // +5.3% and zero carries no sign.
                linha.Diferenca = m.Diferenca.HasValue ? m.Diferenca.Value.ToString("+0.0%;-0.0%;0.0%", PtBr) : "—";
                linha.Aproveitamento = m.Aproveitamento.HasValue ? m.Aproveitamento.Value.ToString("P1", PtBr) : "—";
                linha.Tempo = m.Segundos > 0d ? Duracao(m.Segundos) : "";
                linha.Mensagem = m.Mensagem;
                linha.Situacao = m.Situacao;
                linha.EhMaterial = true;
                // The " · retalho R1" suffix appears only when there is no roll layout but offcuts
                // exist, matching the fallback below.
                linha.Titulo = (m.Codigo + " " + m.Material).Trim() + " · encaixe conjunto (produção)"
                    + (m.Encaixe == null && temRetalhos ? " · retalho R1" : "");
                // With no roll layout, the first offcut's layout is shown instead; if neither
                // exists, the row has no layout.
                linha.Encaixe = m.Encaixe ?? m.Retalhos?.FirstOrDefault()?.Encaixe;
                linha.Complemento = m.Complemento;
                linha.LarguraMm = m.LarguraMm;
                linha.Camadas = m.Camadas;
                linha.Origens = m.Origens;
                linha.AncoragemMm = m.AncoragemMm;
                return linha;
            }
        }
    }
}
