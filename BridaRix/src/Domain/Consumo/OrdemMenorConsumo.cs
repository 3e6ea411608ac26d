using System;
using System.Collections.Generic;
using System.Linq;

namespace BridaRix.Domain.Consumo
{
  /// <summary>
  /// Como ordenar as peças do encaixe: pelo melhor aproveitamento, ou cada grupo de peças junto, em sequência ou no seu
  /// bloco, em uma ordem de grupos que o operador escolhe.
  /// </summary>
  public class EstrategiaDeMontagem
  {
    public const double FolgaPadraoMm = 10;

    public ModoDeMontagem Modo { get; set; }

    /// <summary>
    /// Os grupos na ordem da montagem. Um grupo que estiver nas peças mas não aqui entra depois, na ordem em que
    /// aparece; e um grupo daqui sem peça some, sem criar bloco vazio.
    /// </summary>
    public List<string> OrdemDosGrupos { get; set; } = new List<string>();

    /// <summary>
    /// Quanto espaço fica entre um bloco e o próximo, em milímetros.
    /// </summary>
    public double FolgaEntreBlocosMm { get; set; } = FolgaPadraoMm;

    public OrdemDentroDoGrupo OrdemDentroDoGrupo { get; set; }

    /// <summary>
    /// Every mode other than MelhorAproveitamento groups the pieces, including any value added to
    /// the enum later.
    /// </summary>
    public bool PorGrupo() => Modo != ModoDeMontagem.MelhorAproveitamento;

    public static EstrategiaDeMontagem Padrao()
    {
      return new EstrategiaDeMontagem();
    }

    /// <summary>
    /// O grupo de uma peça: o tipo de peça quando o mapa já traz um, e, senão, o nome da peça lido da faca.
    /// </summary>
    public static string GrupoDe(ItemDoMapa item)
    {
      if (item == null)
        return "";

      if (!string.IsNullOrWhiteSpace(item.TipoDePeca))
        return item.TipoDePeca.Trim();

      // If the name can't be read from the knife, the raw knife text is the group, so similar
      // knives may fall into different groups.
      return (LeituraDeFaca.NomeDaPeca(item.Faca) ?? item.Faca ?? "").Trim();
    }

    /// <summary>
    /// Os grupos das peças na ordem de cortar: os da lista que existem nelas, na ordem da lista, e os demais na ordem em
    /// que aparecem. Um grupo repetido entra uma vez só.
    /// </summary>
    public List<string> Ordenar(IEnumerable<string> grupos)
    {
      // Null groups are dropped; the first spelling of each group in the pieces is the one kept,
      // whatever case the operator's list uses.
      var usados = (grupos ?? Enumerable.Empty<string>()).Where(g => g != null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
      var ordem = new List<string>();
      foreach (var grupo in OrdemDosGrupos ?? new List<string>())
      {
        var igual = usados.FirstOrDefault(e => string.Equals(e, grupo, StringComparison.OrdinalIgnoreCase));
        // A group listed twice in the operator's order is placed only at its first position.
        if (igual != null && !ordem.Contains(igual, StringComparer.OrdinalIgnoreCase))
          ordem.Add(igual);
      }

      ordem.AddRange(usados.Where(e => !ordem.Contains(e, StringComparer.OrdinalIgnoreCase)));
      return ordem;
    }

    public EstrategiaDeMontagem Clonar()
    {
      return new EstrategiaDeMontagem
      {
        Modo = Modo,
        OrdemDosGrupos = new List<string>(OrdemDosGrupos ?? new List<string>()),
        OrdemDentroDoGrupo = OrdemDentroDoGrupo,
        FolgaEntreBlocosMm = FolgaEntreBlocosMm
      };
    }

    /// <summary>
    /// A frase da aba de otimização: "por grupo de peças, em blocos (folga 10 mm): frontão → laterais → cordas" e, se a
    /// numeração for o desempate, "· dentro do grupo por numeração". Fora do modo por grupo, "melhor aproveitamento".
    /// Com os grupos usados, a frase cita só esses, na ordem em que o mapa ficou.
    /// </summary>
    public string Descrever(IEnumerable<string> gruposUsados = null)
    {
      if (!PorGrupo())
        return "melhor aproveitamento";

      var cultura = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
      var forma = Modo == ModoDeMontagem.GruposEmBlocos
          ? $"por grupo de peças, em blocos (folga {FolgaEntreBlocosMm.ToString("0.#", cultura)} mm)"
          : "por grupo de peças, em sequência";

      // Without the groups in use, the operator's full list is shown as it is, including groups
      // that have no pieces.
      var ordem = gruposUsados == null ? OrdemDosGrupos ?? new List<string>() : Ordenar(gruposUsados);
      return $"{forma}{(ordem.Count > 0 ? ": " + string.Join(" → ", ordem) : "")}{(OrdemDentroDoGrupo == OrdemDentroDoGrupo.PorNumeracao ? " · dentro do grupo por numeração" : "")}";
    }
  }

  /// <summary>
  /// Os comprimentos de material do PCP e do encaixe para a página de economia, além das linhas e do resumo mensal.
  /// </summary>
  public class MaterialEconomizado
  {
    public string Material { get; set; }
    public double LarguraMm { get; set; }
    public double MlPcp { get; set; }
    public double? MlCalculado { get; set; }
  }

  public class LinhaDeEconomia
  {
    public string Data { get; set; }
    public string MapaChave { get; set; }
    public string Mapa { get; set; }
    public string Projeto { get; set; }
    public string Material { get; set; }
    public double LarguraMm { get; set; }
    public double MlPcp { get; set; }
    public double MlCalculado { get; set; }
    public double EconomiaMl { get; set; }
    public double M2 { get; set; }

    /// <summary>
    /// A máquina das placas do mapa — laser ou mesa —; vazio em mapa montado antes disso.
    /// </summary>
    public string Maquina { get; set; }
  }

  public class ResumoMensal
  {
    public string Mes { get; set; }
    public int Mapas { get; set; }
    public double MlPcp { get; set; }
    public double MlCalculado { get; set; }
    public double EconomiaMl { get; set; }
    public double M2 { get; set; }
    public double FracaoEconomia { get; set; }
  }

  public class ResumoDeEconomia
  {
    public int Mapas { get; set; }
    public double MlPcp { get; set; }
    public double MlCalculado { get; set; }
    public double EconomiaMl { get; set; }
    public double M2 { get; set; }
    public double FracaoEconomia { get; set; }
    public List<ResumoMensal> Meses { get; set; } = new List<ResumoMensal>();
  }
}
