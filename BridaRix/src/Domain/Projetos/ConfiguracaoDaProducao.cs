using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BridaRix.Domain.Projetos
{
    /// <summary>
    /// Onde fica cada coisa da Produção (mapas, arquivos das máquinas de corte, relatórios, dados do
    /// sistema). A Raiz é relativa ao diretório de trabalho; a pasta de cada função é relativa à Raiz
    /// ou, nas funções que aceitam, um caminho completo fora dela.
    /// </summary>
    public class ConfiguracaoDaProducao
    {
        public string Raiz { get; set; } = "Producao";

        public string MapasPendentes { get; set; } = "Mapas";
        public string MapasCortados { get; set; } = Path.Combine("Mapas", "Cortados");
        public string CortesLaser { get; set; } = Path.Combine("Cortes", "Laser");
        public string CortesMesa { get; set; } = Path.Combine("Cortes", "Mesa");
        public string CortesCortados { get; set; } = Path.Combine("Cortes", "Cortados");
        public string RelatoriosPdf { get; set; } = Path.Combine("Relatorios", "PDF");
        public string RelatoriosWord { get; set; } = Path.Combine("Relatorios", "Word");
        public string RelatoriosExcel { get; set; } = Path.Combine("Relatorios", "Excel");
        public string EntradaPcp { get; set; } = "Entrada PCP";
        public string Montagens { get; set; } = "Montagens";
        public string Sistema { get; set; } = "Sistema";

        /// <summary>Como os cortados são agrupados: "Mes" (aaaa-MM), "Ano" (aaaa) ou "Nenhum".</summary>
        public string CortadosPor { get; set; } = "Mes";

        /// <summary>Primeiro mapa que conta na produção; null = todos contam.</summary>
        public int? MapaInicial { get; set; }

        private static readonly string[] Agrupamentos = { "Mes", "Ano", "Nenhum" };

        private static readonly List<FuncaoDaProducao> TodasAsFuncoes = new List<FuncaoDaProducao>
        {
            new FuncaoDaProducao("MapasPendentes", "Mapas pendentes", "Mapas de corte ainda não cortados", false,
                c => c.MapasPendentes, (c, v) => c.MapasPendentes = v),
            new FuncaoDaProducao("MapasCortados", "Mapas cortados", "Mapas já cortados, separados por período", false,
                c => c.MapasCortados, (c, v) => c.MapasCortados = v),
            new FuncaoDaProducao("CortesLaser", "Cortes do laser", "Arquivos a cortar no laser (a pasta que a máquina lê)", true,
                c => c.CortesLaser, (c, v) => c.CortesLaser = v),
            new FuncaoDaProducao("CortesMesa", "Cortes da mesa", "Arquivos a cortar na mesa de corte (a pasta que a máquina lê)", true,
                c => c.CortesMesa, (c, v) => c.CortesMesa = v),
            new FuncaoDaProducao("CortesCortados", "Cortes cortados", "Arquivos de corte que já tiveram baixa, por período e máquina", false,
                c => c.CortesCortados, (c, v) => c.CortesCortados = v),
            new FuncaoDaProducao("RelatoriosPdf", "Relatórios PDF", "Relatórios de corte e de materiais em PDF", true,
                c => c.RelatoriosPdf, (c, v) => c.RelatoriosPdf = v),
            new FuncaoDaProducao("RelatoriosWord", "Relatórios Word", "Relatórios em Word", true,
                c => c.RelatoriosWord, (c, v) => c.RelatoriosWord = v),
            new FuncaoDaProducao("RelatoriosExcel", "Relatórios Excel", "Planilhas de rendimento", true,
                c => c.RelatoriosExcel, (c, v) => c.RelatoriosExcel = v),
            new FuncaoDaProducao("EntradaPcp", "Entrada do PCP", "Onde o PCP deixa os mapas para importar", true,
                c => c.EntradaPcp, (c, v) => c.EntradaPcp = v),
            new FuncaoDaProducao("Montagens", "Montagens", "Arquivos das montagens", true,
                c => c.Montagens, (c, v) => c.Montagens = v),
            new FuncaoDaProducao("Sistema", "Sistema", "Dados do add-in: estoque, históricos, miniaturas", false,
                c => c.Sistema, (c, v) => c.Sistema = v),
        };

        /// <summary>As funções da Produção, na ordem da tela.</summary>
        public static IReadOnlyList<FuncaoDaProducao> Funcoes() => TodasAsFuncoes;

        public ConfiguracaoDaProducao Copia() => (ConfiguracaoDaProducao)MemberwiseClone();

        /// <summary>Limpa os valores e põe o padrão onde ficou vazio ou inválido.</summary>
        public void Normalizar()
        {
            var padrao = new ConfiguracaoDaProducao();
            Raiz = Limpar(Raiz);
            if (!ValidarRaiz(Raiz, out _)) Raiz = padrao.Raiz;
            foreach (FuncaoDaProducao funcao in TodasAsFuncoes)
            {
                string valor = Limpar(funcao.Ler(this));
                funcao.Gravar(this, ValidarCaminho(funcao, valor, out _) ? valor : funcao.Ler(padrao));
            }
            if (!Agrupamentos.Contains(CortadosPor)) CortadosPor = padrao.CortadosPor;
            if (MapaInicial.HasValue && MapaInicial.Value <= 0) MapaInicial = null;
        }

        /// <summary>Se o mapa conta na produção, pelo mapa inicial desta configuração.</summary>
        public bool Conta(string mapa) => Conta(mapa, MapaInicial);

        /// <summary>Sem mapa inicial, todos contam; um mapa sem número legível também conta.</summary>
        public static bool Conta(string mapa, int? mapaInicial)
        {
            if (!mapaInicial.HasValue) return true;
            int? numero = NumeroDoMapa(mapa);
            return !numero.HasValue || numero.Value >= mapaInicial.Value;
        }

        /// <summary>O número do mapa: os primeiros algarismos do texto, com o ponto de milhar ("810", "Mapa 810-A" → 810; "613.689" → 613689, "000.812" → 812); null sem algarismos.</summary>
        public static int? NumeroDoMapa(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return null;
            string algarismos = new string(texto.SkipWhile(c => !char.IsDigit(c)).TakeWhile(c => char.IsDigit(c) || c == '.').Where(char.IsDigit).ToArray());
            return int.TryParse(algarismos, NumberStyles.None, CultureInfo.InvariantCulture, out int numero) ? numero : (int?)null;
        }

        /// <summary>Os dois caminhos são a mesma pasta (sem diferença de maiúsculas nem barra no fim).</summary>
        public static bool MesmoCaminho(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            return string.Equals(Completo(a), Completo(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>O caminho fica dentro da pasta (não vale ser a própria pasta).</summary>
        public static bool Dentro(string caminho, string pasta)
        {
            if (string.IsNullOrWhiteSpace(caminho) || string.IsNullOrWhiteSpace(pasta)) return false;
            return Completo(caminho).StartsWith(Completo(pasta) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private static string Completo(string caminho)
        {
            string completo;
            try { completo = Path.GetFullPath(caminho.Trim()); }
            catch (Exception) { completo = caminho.Trim(); }
            string raiz = Path.GetPathRoot(completo) ?? "";
            return completo.Length > raiz.Length
                ? completo.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                : completo;
        }

        /// <summary>O texto digitado sem espaços, aspas nem barras no fim; null quando vazio.</summary>
        public static string Limpar(string valor)
        {
            if (valor == null) return null;
            string limpo = valor.Trim().Trim('"').Trim();
            if (limpo.Length == 0) return null;
            string raiz = "";
            try { raiz = Path.GetPathRoot(limpo) ?? ""; } catch (ArgumentException) { }
            if (limpo.Length > raiz.Length) limpo = limpo.TrimEnd('\\', '/');
            return limpo;
        }

        public static bool ValidarRaiz(string raiz, out string erro)
        {
            if (string.IsNullOrWhiteSpace(raiz))
            {
                erro = "Produção: informe a pasta da Produção (ex.: Producao).";
                return false;
            }
            if (EhCompleto(raiz))
            {
                erro = "Produção: a pasta da Produção fica dentro do diretório de trabalho; informe só o nome (ex.: Producao).";
                return false;
            }
            return ValidarTrechos(raiz, "Pasta da Produção", out erro);
        }

        public static bool ValidarCaminho(FuncaoDaProducao funcao, string valor, out string erro)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                erro = "Produção: informe a pasta de \"" + funcao.Rotulo + "\".";
                return false;
            }
            if (EhCompleto(valor))
            {
                if (!funcao.AceitaPastaExterna)
                {
                    erro = "Produção: \"" + funcao.Rotulo + "\" fica dentro da pasta da Produção; informe um caminho relativo a ela.";
                    return false;
                }
                erro = null;
                return true;
            }
            return ValidarTrechos(valor, funcao.Rotulo, out erro);
        }

        /// <summary>
        /// As pastas de corte pendentes (laser, mesa) e a de cortados não podem ser a mesma nem uma
        /// dentro da outra: o que já teve baixa voltaria para a fila, ou o pendente seria achado como cortado.
        /// </summary>
        public static bool ValidarConjunto(Dictionary<string, string> caminhos, out string erro)
        {
            erro = null;
            if (caminhos == null || !caminhos.TryGetValue("CortesCortados", out string cortados)) return true;
            foreach (string chave in new[] { "CortesLaser", "CortesMesa" })
            {
                if (!caminhos.TryGetValue(chave, out string pendentes)) continue;
                if (MesmoCaminho(pendentes, cortados) || Dentro(pendentes, cortados) || Dentro(cortados, pendentes))
                {
                    string rotulo = TodasAsFuncoes.First(f => f.Chave == chave).Rotulo;
                    erro = "Produção: \"" + rotulo + "\" e \"Cortes cortados\" não podem ser a mesma pasta nem uma dentro da outra.";
                    return false;
                }
            }
            return true;
        }

        private static bool EhCompleto(string valor)
        {
            try { return Path.IsPathRooted(valor) || valor.StartsWith("\\") || valor.Contains(":"); }
            catch (ArgumentException) { return false; }
        }

        private static bool ValidarTrechos(string valor, string rotulo, out string erro)
        {
            foreach (string trecho in valor.Split('\\', '/'))
            {
                if (trecho == "." || trecho == "..")
                {
                    erro = "Produção: \"" + rotulo + "\" não pode usar \".\" nem \"..\".";
                    return false;
                }
                if (!ValidacaoDeNomes.ValidarNomeDePasta(trecho, out string erroDoNome))
                {
                    erro = "Produção: \"" + rotulo + "\" - " + erroDoNome;
                    return false;
                }
            }
            erro = null;
            return true;
        }
    }

    /// <summary>Uma função da Produção: a chave gravada, o que a tela mostra e onde a configuração guarda a pasta.</summary>
    public class FuncaoDaProducao
    {
        private readonly Func<ConfiguracaoDaProducao, string> _ler;
        private readonly Action<ConfiguracaoDaProducao, string> _gravar;

        public FuncaoDaProducao(string chave, string rotulo, string ajuda, bool aceitaPastaExterna,
            Func<ConfiguracaoDaProducao, string> ler, Action<ConfiguracaoDaProducao, string> gravar)
        {
            Chave = chave;
            Rotulo = rotulo;
            Ajuda = ajuda;
            AceitaPastaExterna = aceitaPastaExterna;
            _ler = ler;
            _gravar = gravar;
        }

        public string Chave { get; }
        public string Rotulo { get; }
        public string Ajuda { get; }

        /// <summary>A pasta pode ser um caminho completo fora da Produção (ex.: a pasta da máquina, na rede).</summary>
        public bool AceitaPastaExterna { get; }

        public string Ler(ConfiguracaoDaProducao configuracao) => _ler(configuracao);

        public void Gravar(ConfiguracaoDaProducao configuracao, string valor) => _gravar(configuracao, valor);
    }
}
