namespace BridaRix.Domain.Consumo {
  using System.Collections.Generic;
  using System;
  using System.Linq;
  using System.Globalization;

  /// <summary>
  /// A escolha entre as duas opções de corte de um material: cortada uma, a outra é descartada; desfeita a escolha,
  /// as descartadas voltam.
  /// </summary>
  public static class OpcoesDeCorte {
    /// <summary>
    /// O arquivo já foi resolvido: ou o corte dele foi confirmado, ou ele foi descartado por ter sobrado uma alternativa.
    /// </summary>
    public static bool Resolvido(ArquivoDeCorteGerado a) {
      // Both timestamps count as text: only a blank or whitespace value means unset, so writing an
      // empty string clears the mark just as null does.
      return a != null && (!string.IsNullOrWhiteSpace(a.CortadoEm) || !string.IsNullOrWhiteSpace(a.DescartadoEm));
    }

    /// <summary>
    /// O arquivo foi deixado de fora para o cortador confirmar sem ele.
    /// </summary>
    public static bool Descartado(ArquivoDeCorteGerado a) {
      return a != null && !string.IsNullOrWhiteSpace(a.DescartadoEm);
    }

    private static bool MesmoMaterial(ArquivoDeCorteGerado a, string codigo) {
      // Codes match after trimming and ignoring case, and a null code equals an empty one, so "
      // abc" and "ABC" are the same material.
      return string.Equals((a?.Codigo ?? "").Trim(), (codigo ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// O material tem as duas opções de corte: a alternativa e a principal.
    /// </summary>
    public static bool TemDuasOpcoes(IEnumerable<ArquivoDeCorteGerado> arquivos, string codigo) {
      var doMaterial = (arquivos ?? Enumerable.Empty<ArquivoDeCorteGerado>()).Where(a => MesmoMaterial(a, codigo)).ToList();
      // Two options means at least one alternative file and at least one main file for the same
      // code; several files on one side still count as one option.
      return doMaterial.Any(a => a.Alternativa) && doMaterial.Any(a => !a.Alternativa);
    }

    /// <summary>
    /// Cortado um arquivo de um material com duas opções, os arquivos da outra opção ainda abertos ficam descartados.
    /// </summary>
    public static List<ArquivoDeCorteGerado> DescartarOutraOpcao(IEnumerable<ArquivoDeCorteGerado> arquivos, ArquivoDeCorteGerado cortado, DateTime quando) {
      var todos = (arquivos ?? Enumerable.Empty<ArquivoDeCorteGerado>()).ToList();
      var outros = new List<ArquivoDeCorteGerado>();
      // With a single option there is nothing to discard, so cutting a file of that material never
      // marks anything.
      if (cortado == null || !TemDuasOpcoes(todos, cortado.Codigo)) {
        return outros;
      }

      // Only the opposite side is touched, and only files still open: a file already cut or
      // already discarded keeps its own timestamp, so repeating the call discards nothing new.
      foreach (var a in todos.Where(a => MesmoMaterial(a, cortado.Codigo) && a.Alternativa != cortado.Alternativa && string.IsNullOrWhiteSpace(a.CortadoEm) && string.IsNullOrWhiteSpace(a.DescartadoEm))) {
        // The timestamp uses the same invariant format that TempoRealDeCorte.Data parses back, so
        // other code can read it again.
        a.DescartadoEm = quando.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        outros.Add(a);
      }

      return outros;
    }

    /// <summary>
    /// Desfazer a escolha do material inteiro: devolve os arquivos que estavam de fora para as duas opções.
    /// </summary>
    public static List<ArquivoDeCorteGerado> ReverterDescarte(IEnumerable<ArquivoDeCorteGerado> arquivos, string codigo) {
      var devolvidos = new List<ArquivoDeCorteGerado>();
      var doMaterial = (arquivos ?? Enumerable.Empty<ArquivoDeCorteGerado>()).Where(a => MesmoMaterial(a, codigo)).ToList();
      // Once any file of the material has been cut, the choice is final and nothing is brought
      // back; the empty list tells the caller that.
      if (doMaterial.Any(a => !string.IsNullOrWhiteSpace(a.CortadoEm))) {
        return devolvidos;
      }

      foreach (var a in doMaterial.Where(Descartado)) {
        // Clearing the mark makes Resolvido false again, unless the file also has a cut timestamp,
        // which the check above rules out.
        a.DescartadoEm = null;
        devolvidos.Add(a);
      }

      return devolvidos;
    }
  }

  /// <summary>
  /// Cada passada do encaixe inteiro que o gerador refez, para a aba de otimização mostrar o trabalho feito.
  /// </summary>
  public class TentativaFeita {
    public string Nome { get; set; }
    public double ComprimentoMm { get; set; }
    public double MlEstimado { get; set; }

    /// <summary>
    /// A passada parou antes do fim porque o consumo dela já ultrapassaria a melhor tentativa até ali ou o limite do PCP.
    /// Uma tentativa interrompida nunca é escolhida nem gravada.
    /// </summary>
    public bool Interrompida { get; set; }

    /// <summary>
    /// Quando a passada parou porque já passava da melhor tentativa; do contrário, parou pelo limite do PCP.
    /// </summary>
    public bool AbandonadaPelaMelhor { get; set; }

    /// <summary>
    /// O limite do PCP no momento da parada, para a mensagem dizer de quantos milímetros se tratava.
    /// </summary>
    public double LimiteMm { get; set; }

    /// <summary>
    /// Uma tentativa interrompida não pode virar o resultado.
    /// </summary>
    public bool PodeSerUsada() {
      return !Interrompida;
    }

    /// <summary>
    /// A frase da aba de otimização: uma tentativa parada por passar do limite do PCP não diz nada sobre ser pior que a
    /// melhor, então dar esse motivo nessa situação confunde.
    /// </summary>
    public string MotivoDoAbandono() {
      if (!Interrompida) {
        return "";
      }

      // The limit shows only when positive; for example 12500 prints as "12.500" because of the
      // pt-BR group separator.
      var limite = LimiteMm > 0 ? " de " + LimiteMm.ToString("N0", new CultureInfo("pt-BR")) + " mm" : "";
      return AbandonadaPelaMelhor ? "passou da melhor" + limite + " (consumo maior)" : "passou do limite do PCP" + limite;
    }

    public int Fora { get; set; }
    public bool Usada { get; set; }
  }

  public class PartidaDaBusca {
    public string Tentativa { get; set; }
    public List<string> Ordem { get; set; }
    public int Criterio { get; set; }

    public string Descrever() {
      // With a saved order the name of the attempt is not shown, because the search result
      // replaced it.
      return Ordem == null || Ordem.Count <= 0
          ? "encaixe gravado (" + Tentativa + ")"
          : "encaixe gravado (busca otimizada anterior)";
    }

    /// <summary>
    /// A busca gravada — a ordem vencedora, ou, sem ela, a tentativa escolhida —, para a aba de otimização
    /// dizer de onde veio o encaixe que ela está mostrando.
    /// </summary>
    public static PartidaDaBusca De(ResultadoGravadoDoMaterial gravado) {
      // Without a saved length there is no saved nesting to describe, so the caller gets null.
      if (gravado == null || !gravado.ComprimentoMm.HasValue) {
        return null;
      }

      if (gravado.OrdemDaBusca != null && gravado.OrdemDaBusca.Count > 0) {
        return new PartidaDaBusca { Ordem = gravado.OrdemDaBusca.ToList(), Criterio = gravado.CriterioDaBusca };
      }

      // An interrupted attempt never counts even if it is marked as used; with no usable attempt
      // the text falls back to "maiores primeiro".
      var tentativa = gravado.Tentativas?.FirstOrDefault(t => t.Usada && t.PodeSerUsada());
      return new PartidaDaBusca { Tentativa = tentativa?.Nome ?? "maiores primeiro" };
    }
  }

  /// <summary>
  /// Como cada máquina corta: as velocidades de corte e de deslocamento, o tempo perdido por arquivo e o tempo fixo
  /// por placa, além das velocidades cadastradas por material. São valores de configuração feitos pela operação.
  /// </summary>
  public class ConfiguracaoDosTemposDeCorte {
    public const string Laser = "Laser";
    public const string Mesa = "Mesa";

    /// <summary>
    /// Os tempos de cada máquina cadastrada.
    /// </summary>
    public List<ParametrosDaMaquina> Maquinas { get; set; } = new List<ParametrosDaMaquina>();
    public List<VelocidadePorMaterial> Materiais { get; set; } = new List<VelocidadePorMaterial>();
    public string AlteradoPor { get; set; }
    public string AlteradoEm { get; set; }

    public static ConfiguracaoDosTemposDeCorte Padrao() {
      // Valor recomendado para o laser e para a mesa; tempos fixos de 0,3 a 0,5 s por arquivo
      // e 1 a 1,5 min de preparação por placa.
      return new ConfiguracaoDosTemposDeCorte {
        Maquinas = new List<ParametrosDaMaquina> {
          new ParametrosDaMaquina { Maquina = Laser, VelocidadeDeCorteMmS = 30, VelocidadeDeDeslocamentoMmS = 300, SegundosPorInicio = 0.3, SegundosPorPlaca = 60 },
          new ParametrosDaMaquina { Maquina = Mesa, VelocidadeDeCorteMmS = 300, VelocidadeDeDeslocamentoMmS = 600, SegundosPorInicio = 0.5, SegundosPorPlaca = 90 }
        }
      };
    }

    /// <summary>
    /// Os tempos da máquina: os cadastrados, senão os recomendados para ela, e, para uma máquina desconhecida, os
    /// recomendados para o laser.
    /// </summary>
    public ParametrosDaMaquina Da(string maquina) {
      var cadastrada = Maquinas?.FirstOrDefault(m => string.Equals(m.Maquina, maquina, StringComparison.OrdinalIgnoreCase));
      // A machine stored in the settings always wins, even with zero speeds; Normalizar is what
      // replaces those zeros.
      return cadastrada
          ?? Padrao().Maquinas.FirstOrDefault(m => string.Equals(m.Maquina, maquina, StringComparison.OrdinalIgnoreCase))
          ?? Padrao().Maquinas[0];
    }

    /// <summary>
    /// A velocidade cadastrada de um material nessa máquina, se tiver.
    /// </summary>
    public VelocidadePorMaterial ExcecaoDo(string maquina, string codigoDoMaterial) {
      // A blank material code never matches an exception, even when a registered row has a blank
      // code.
      var codigo = (codigoDoMaterial ?? "").Trim();
      if (codigo.Length == 0) {
        return null;
      }

      return Materiais?.FirstOrDefault(m => string.Equals(m.Maquina, maquina, StringComparison.OrdinalIgnoreCase) && string.Equals((m.Codigo ?? "").Trim(), codigo, StringComparison.OrdinalIgnoreCase));
    }

    public void Normalizar() {
      if (Maquinas == null) {
        Maquinas = new List<ParametrosDaMaquina>();
      }

      if (Materiais == null) {
        Materiais = new List<VelocidadePorMaterial>();
      }

      // As máquinas recomendadas que faltarem no cadastro entram com os tempos recomendados, para o operador editar
      // na tela.
      foreach (var padrao in Padrao().Maquinas.Where(padrao => !Maquinas.Any(m => string.Equals(m.Maquina, padrao.Maquina, StringComparison.OrdinalIgnoreCase)))) {
        Maquinas.Add(padrao);
      }

      foreach (var m in Maquinas) {
        // A machine unknown to the defaults gets its missing values from the first default, the
        // laser.
        var padrao = Padrao().Maquinas.FirstOrDefault(p => string.Equals(p.Maquina, m.Maquina, StringComparison.OrdinalIgnoreCase)) ?? Padrao().Maquinas[0];
        // Written as a negated comparison so that NaN, zero and negative values are all replaced.
        if (!(m.VelocidadeDeCorteMmS > 0)) {
          m.VelocidadeDeCorteMmS = padrao.VelocidadeDeCorteMmS;
        }

        if (!(m.VelocidadeDeDeslocamentoMmS > 0)) {
          m.VelocidadeDeDeslocamentoMmS = padrao.VelocidadeDeDeslocamentoMmS;
        }

        if (!(m.SegundosPorInicio >= 0)) {
          m.SegundosPorInicio = 0;
        }

        if (!(m.SegundosPorPlaca >= 0)) {
          m.SegundosPorPlaca = 0;
        }
      }

      // Rows with no code or with a speed that is not positive are dropped, so no exception can
      // ever force a zero speed.
      Materiais.RemoveAll(x => x == null || string.IsNullOrWhiteSpace(x.Codigo) || !(x.VelocidadeDeCorteMmS > 0));
      foreach (var m in Materiais) {
        m.Codigo = m.Codigo.Trim();
        if (string.IsNullOrWhiteSpace(m.Maquina)) {
          m.Maquina = Laser; // como era antes de a máquina existir no cadastro
        }

        // Only a negative or NaN value is cleared; null stays null, and zero is kept as an
        // explicit value of no time per start.
        if (m.SegundosPorInicio.HasValue && !(m.SegundosPorInicio >= 0)) {
          m.SegundosPorInicio = null; // volta a valer o tempo do parâmetro
        }
      }
    }
  }

  public class ParametrosDaMaquina {
    public string Maquina { get; set; }
    public double VelocidadeDeCorteMmS { get; set; }
    public double VelocidadeDeDeslocamentoMmS { get; set; }
    public double SegundosPorInicio { get; set; }
    public double SegundosPorPlaca { get; set; }
  }

  public class VelocidadePorMaterial {
    public string Maquina { get; set; }
    public string Codigo { get; set; }
    public string Descricao { get; set; }
    public double VelocidadeDeCorteMmS { get; set; }
    public double? SegundosPorInicio { get; set; }
  }

  /// <summary>
  /// As metricas de um arquivo de corte: comprimento do caminho de corte, caminho de deslocamento e numero de inicios de corte.
  /// O estimador abaixo as transforma em tempo, com os parâmetros e as exceções por material.
  /// </summary>
  public class MetricasDoArquivoDeCorte {
    public double CorteMm { get; set; }
    public double DeslocamentoMm { get; set; }
    public int Inicios { get; set; }
  }

  /// <summary>
  /// Recebe o caminho de percurso de cada polilinha na ordem em que o arquivo de corte as lista e devolve comprimento de corte (somando a volta
  /// dos caminhos fechados), comprimento de percurso suspenso (do ponto final de uma figura até o ponto inicial da seguinte) e número de inícios
  /// de corte.
  /// </summary>
  public class MedidorDeCorte {
    private double _x;
    private double _y;

    public MetricasDoArquivoDeCorte Metricas { get; } = new MetricasDoArquivoDeCorte();

    public void Caminho(IList<double> xs, IList<double> ys, bool fechado) {
      // Only pairs present in both lists are used; a path with fewer than two points adds neither
      // a start nor travel.
      var n = Math.Min(xs?.Count ?? 0, ys?.Count ?? 0);
      if (n < 2) {
        return;
      }

      Metricas.Inicios++;
      // The head starts at (0,0), so the first path's travel is its distance from the origin. Keep
      // one instance per file, because the position carries over between calls.
      Metricas.DeslocamentoMm += Dist(_x, _y, xs[0], ys[0]);
      double corte = 0;
      for (var i = 1; i < n; i++) {
        corte += Dist(xs[i - 1], ys[i - 1], xs[i], ys[i]);
      }

      if (fechado) {
        // A closed path adds the closing segment and leaves the head back at its first point; an
        // open path leaves it at its last point.
        corte += Dist(xs[n - 1], ys[n - 1], xs[0], ys[0]);
      }

      Metricas.CorteMm += corte;
      _x = fechado ? xs[0] : xs[n - 1];
      _y = fechado ? ys[0] : ys[n - 1];
    }

    private static double Dist(double x1, double y1, double x2, double y2) {
      return Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
    }
  }

  /// <summary>
  /// Tempo real de corte a partir da diferença dos instantes já gravados em cada arquivo. Soma os medidos e os seus
  /// tempos estimados para a tela de mapas de corte e para a apuração da economia.
  /// </summary>
  public static class TempoRealDeCorte {
    private const string Formato = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// A data gravada em um campo de arquivo de corte; ausente ou fora do padrão vira nada, para o arquivo ser tratado
    /// como sem medição.
    /// </summary>
    public static DateTime? Data(string texto) {
      return string.IsNullOrWhiteSpace(texto) || !DateTime.TryParseExact(texto.Trim(), Formato, CultureInfo.InvariantCulture, DateTimeStyles.None, out var data)
          ? (DateTime?)null
          : data;
    }

    public static string Texto(DateTime quando) {
      return quando.ToString(Formato, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A diferença inicial→final do arquivo em segundos, ou nada sem os dois instantes — arquivo ainda não cortado —
    /// ou quando o final é anterior ao inicial.
    /// </summary>
    public static double? Segundos(ArquivoDeCorteGerado arquivo) {
      var inicial = Data(arquivo?.IniciadoEm);
      var final = Data(arquivo?.CortadoEm);
      // A finish earlier than the start gives no measurement, so it is never counted as a negative
      // time.
      return inicial.HasValue && final.HasValue && final.Value >= inicial.Value
          ? (final.Value - inicial.Value).TotalSeconds
          : (double?)null;
    }

    /// <summary>
    /// O tempo dos arquivos do mapa: o medido, e, dos arquivos que têm medição e estimativa, os dois somados à parte.
    /// Arquivo iniciado e ainda não cortado conta como em corte.
    /// </summary>
    public static ResumoDoTempoReal DoMapa(MapaDeCorte mapa) {
      var resumo = new ResumoDoTempoReal();
      foreach (var arquivo in mapa?.Resultado?.ArquivosDeCorte ?? new List<ArquivoDeCorteGerado>()) {
        var segundos = Segundos(arquivo);
        if (segundos.HasValue) {
          resumo.Medidos++;
          resumo.SegundosReais += segundos.Value;
          // Real and estimated time are also summed only over files that have both, so the two
          // totals shown side by side cover the same files.
          if (arquivo.SegundosEstimados.HasValue) {
            resumo.ComEstimativa++;
            resumo.SegundosReaisComEstimativa += segundos.Value;
            resumo.SegundosEstimados += arquivo.SegundosEstimados.Value;
          }
        } else if (string.IsNullOrWhiteSpace(arquivo.CortadoEm)) {
          if (Data(arquivo.IniciadoEm).HasValue) {
            resumo.EmCorte++;
          }
        }
      }

      return resumo;
    }
  }

  public class ResumoDoTempoReal {
    public int Medidos { get; set; }
    public double SegundosReais { get; set; }
    public int ComEstimativa { get; set; }
    public double SegundosReaisComEstimativa { get; set; }
    public double SegundosEstimados { get; set; }
    public int EmCorte { get; set; }

    /// <summary>
    /// A linha da tela de mapas de corte e do cabeçalho da tela de mapa de corte; vazia quando o mapa não tem medição
    /// nem corte em andamento.
    /// </summary>
    public string Texto {
      get {
        if (Medidos <= 0) {
          return EmCorte > 0 ? "em corte" : "";
        }

        string texto = EstimativaDeCorte.Formatar(SegundosReais);
        if (ComEstimativa > 0) {
          texto += ComEstimativa == Medidos
              ? " (est. " + EstimativaDeCorte.Formatar(SegundosEstimados) + ")"
              : " (" + EstimativaDeCorte.Formatar(SegundosReaisComEstimativa) + " vs est. " + EstimativaDeCorte.Formatar(SegundosEstimados) + ")";
        }

        return texto + (EmCorte > 0 ? " + em corte" : "");
      }
    }
  }

  /// <summary>
  /// A estimativa do tempo de corte: com a velocidade cadastrada para o material, quando houver, e, sem ela, a da
  /// máquina; somam-se o deslocamento, o tempo por início de corte e o tempo fixo por placa.
  /// </summary>
  public static class EstimativaDeCorte {
    /// <summary>
    /// Os segundos estimados de um arquivo de corte. A velocidade e o tempo por início cadastrados para o material valem
    /// se houver; senão, os parâmetros da máquina.
    /// </summary>
    public static double Segundos(MetricasDoArquivoDeCorte metricas, ParametrosDaMaquina maquina, VelocidadePorMaterial excecao) {
      if (metricas == null || maquina == null) {
        return 0;
      }

      // A zero or negative material speed falls back to the machine speed. A material's time per
      // start replaces the machine's even when that time is zero.
      var velocidadeDeCorte = excecao != null && excecao.VelocidadeDeCorteMmS > 0 ? excecao.VelocidadeDeCorteMmS : maquina.VelocidadeDeCorteMmS;
      var inicioDoArquivo = excecao?.SegundosPorInicio ?? maquina.SegundosPorInicio;
      double segundos = 0;
      if (velocidadeDeCorte > 0) {
        segundos += metricas.CorteMm / velocidadeDeCorte;
      }

      if (maquina.VelocidadeDeDeslocamentoMmS > 0) {
        segundos += metricas.DeslocamentoMm / maquina.VelocidadeDeDeslocamentoMmS;
      }

      segundos += metricas.Inicios * Math.Max(0, inicioDoArquivo);
      // The fixed plate time is added once per call, so every file estimated separately pays it
      // again.
      segundos += Math.Max(0, maquina.SegundosPorPlaca);

      return segundos;
    }

    /// <summary>
    /// Formata o tempo para os rótulos da tela e do estimador.
    /// </summary>
    public static string Formatar(double segundos) {
      if (double.IsNaN(segundos) || segundos <= 0) {
        return "-";
      }

      // Rounds up: 61 s gives "2 min", and 3660 s gives 61 min, shown as "1 h 01 min".
      var minutos = (int)Math.Ceiling(segundos / 60.0);
      if (segundos < 60) {
        return "menos de 1 min";
      }

      if (minutos < 60) {
        return minutos.ToString(CultureInfo.InvariantCulture) + " min";
      }

      var horas = minutos / 60;
      var restoDosMinutos = minutos % 60;
      return restoDosMinutos != 0 ? string.Format("{0} h {1:00} min", horas, restoDosMinutos) : string.Format("{0} h", horas);
    }
  }

  /// <summary>
  /// As máquinas de corte. Um mapa é de uma máquina e o arquivo de corte dele é desse tipo; sem a máquina gravada,
  /// ela vem do formato — PLT, mesa de arrasto; os demais, laser.
  /// </summary>
  public static class MaquinasDeCorte
  {
    public const string Laser = "Laser";
    public const string Mesa = "Mesa";

    public static readonly string[] Todas = { Laser, Mesa };

    /// <summary>
    /// O nome da máquina como o módulo grava e como o resto do código compara: laser, mesa ou nada quando a máquina não
    /// é reconhecida. Aceita também a grafia mesa oscilante.
    /// </summary>
    public static string Normalizar(string maquina)
    {
      var texto = (maquina ?? "").Trim();
      if (texto.Length == 0)
        return null;

      if (string.Equals(texto, Laser, StringComparison.OrdinalIgnoreCase))
        return Laser;

      // Any text containing "oscilante" counts as the table, whatever surrounds it.
      return string.Equals(texto, Mesa, StringComparison.OrdinalIgnoreCase) || texto.IndexOf("oscilante", StringComparison.OrdinalIgnoreCase) >= 0
        ? Mesa
        : null;
    }

    /// <summary>
    /// Um arquivo PLT é da mesa de arrasto; qualquer outro formato — e o arquivo que ainda não gerou nenhum — é do laser.
    /// </summary>
    public static string PeloFormato(string formato)
    {
      return string.Equals((formato ?? "").Trim(), "PLT", StringComparison.OrdinalIgnoreCase) ? Mesa : Laser;
    }

    /// <summary>
    /// A máquina que o arquivo diz ser: a gravada nele ou, na falta dela, a que o formato do arquivo aponta.
    /// </summary>
    public static string Do(ArquivoDeCorteGerado arquivo)
    {
      return Normalizar(arquivo?.Maquina) ?? PeloFormato(arquivo?.Formato);
    }

    /// <summary>
    /// A máquina que vale para gerar um arquivo: a escolhida na hora, a do filtro ou, sem as duas, a do formato.
    /// </summary>
    public static string Escolher(string escolhida, string padraoDoFiltro, string formato)
    {
      return Normalizar(escolhida) ?? Normalizar(padraoDoFiltro) ?? PeloFormato(formato);
    }

    public static bool Iguais(string a, string b)
    {
      // Unrecognized names are still compared by their trimmed-free raw text ignoring case, and
      // two nulls are equal.
      return string.Equals(Normalizar(a) ?? a ?? "", Normalizar(b) ?? b ?? "", StringComparison.OrdinalIgnoreCase);
    }
  }
}
