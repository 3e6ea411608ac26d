using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using BridaRix.Domain.Consumo;

namespace BridaRix.Application
{
    ///   <summary>
    ///   O estoque de retalhos de tecido do almoxarifado, na pasta da Produção.
    ///   É um arquivo único, compartilhado pelas máquinas, lido e
    ///   reescrito a cada baixa.
    ///   </summary>
    ///   <remarks>
    ///   Cada operação é uma transação sob bloqueio exclusivo - lê o arquivo, altera,
    ///   grava - e há repetição para vencer a corrida entre as máquinas.
    ///   </remarks>
    public class EstoqueDeRetalhosService
    {
        public const string NomeDoArquivo = "estoque-de-retalhos.json";

        private readonly PastasDaProducao _producao;

        public EstoqueDeRetalhosService(PastasDaProducao producao)
        {
            // A null folder fails here at construction, so every later call can rely on _producao
            // being set.
            _producao = producao ?? throw new InvalidOperationException("A pasta da Produção não está acessível.");
        }

        public string Caminho => Path.Combine(_producao.DoSistema, NomeDoArquivo);

        /// <summary>Leitura simples, para exibir. As alterações usam <see cref="Alterar{T}"/>.</summary>
        public EstoqueDeRetalhos Ler()
        {
            string caminho = Caminho;
            if (!File.Exists(caminho))
            {
                return new EstoqueDeRetalhos();
            }
            // Reads share ReadWrite and retry up to ten IOExceptions at 200 ms (about 2 s); the
            // eleventh is rethrown to the caller.
            for (int tentativa = 0; ; tentativa++)
            {
                try
                {
                    using (FileStream fs = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                    {
                        return Desserializar(sr.ReadToEnd());
                    }
                }
                catch (IOException) when (tentativa < 10)
                {
                    Thread.Sleep(200);
                }
            }
        }

        ///   <summary>
        ///   Altera o estoque com exclusividade: lê, aplica a mudança e grava, tudo
        ///   dentro de um bloqueio exclusivo sobre o arquivo.
        ///   </summary>
        public T Alterar<T>(Func<EstoqueDeRetalhos, T> alteracao)
        {
            string caminho = Caminho;
            // Up to 40 retries at 250 ms (about 10 s) while another machine holds the exclusive
            // lock; the 41st IOException propagates.
            for (int tentativa = 0; ; tentativa++)
            {
                FileStream fs;
                try
                {
                    fs = new FileStream(caminho, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (tentativa < 40)
                {
                    Thread.Sleep(250);
                    continue;
                }
                using (fs)
                {
                    string conteudo;
                    // leaveOpen is true so disposing the reader does not close fs, which is still
                    // needed to write the new content back.
                    using (StreamReader sr = new StreamReader(fs, Encoding.UTF8, true, 4096, true))
                    {
                        conteudo = sr.ReadToEnd();
                    }
                    EstoqueDeRetalhos estoque = Desserializar(conteudo);
                    // The change runs while the lock is held, so it must not call Alterar on this
                    // file again or it will wait on its own lock and exhaust the retries.
                    T retorno = alteracao(estoque);
                    // Plates that are null or not Valida are always dropped before saving, so a
                    // change may zero a plate and leave it for this filter.
                    estoque.Placas = estoque.Placas.Where(p => p != null && p.Valida).ToList();
                    byte[] bytes = new UTF8Encoding(false).GetBytes(Serializador().Serialize(estoque));
                    // Rewinding and truncating before writing keeps a shorter JSON from leaving
                    // stale bytes of the old one at the end of the file.
                    fs.Position = 0;
                    fs.SetLength(0);
                    fs.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes to disk before the lock is released to the next
                    // machine.
                    fs.Flush(true);
                    return retorno;
                }
            }
        }

        ///   <summary>Troca o estoque inteiro (a tela do almoxarifado grava a lista toda de uma vez).</summary>
        public void Substituir(List<PlacaDeRetalho> novas)
        {
            Alterar(e =>
            {
                // Quantities are summed per key, so two entries for the same fabric and size count
                // as one line when comparing.
                Dictionary<string, int> antes = e.Placas.GroupBy(ChaveDaPlaca).ToDictionary(g => g.Key, g => g.Sum(p => p.Quantidade));
                Dictionary<string, int> depois = (novas ?? new List<PlacaDeRetalho>()).GroupBy(ChaveDaPlaca).ToDictionary(g => g.Key, g => g.Sum(p => p.Quantidade));
                foreach (string chave in antes.Keys.Union(depois.Keys))
                {
                    antes.TryGetValue(chave, out int a);
                    depois.TryGetValue(chave, out int d);
                    // Only keys whose total changed get a movement, with the difference as
                    // quantity; for example 3 before and 1 after logs -2.
                    if (a != d)
                    {
                        // The key is split back into code, width and length; this relies on the
                        // code never containing '|', and on the mm being whole numbers from the
                        // {0} format.
                        string[] p = chave.Split('|');
                        e.Registrar("Cadastro", p[0],
                            double.Parse(p[1], CultureInfo.InvariantCulture),
                            double.Parse(p[2], CultureInfo.InvariantCulture),
                            d - a, null, "ajuste no cadastro");
                    }
                }
                // The stored list gets clones, so later edits by the screen to its own list do not
                // touch the saved stock.
                e.Placas = (novas ?? new List<PlacaDeRetalho>()).Select(p => p.Clonar()).ToList();
                return 0;
            });
        }

        ///   <summary>
        ///   Baixa um retalho usado no corte. Retorna <c>false</c> quando a placa não
        ///   estava cadastrada - o consumo não é interrompido por causa disso.
        ///   </summary>
        public bool Usar(string codigo, double largura, double comprimento, string mapa)
        {
            return Alterar(e =>
            {
                PlacaDeRetalho placa = e.Achar(codigo, largura, comprimento);
                // The use is logged even when the plate is missing, so the movement history still
                // shows the consumption.
                e.Registrar("Uso", codigo, largura, comprimento, -1, mapa,
                    placa == null ? "placa não estava no cadastro" : null);
                if (placa == null)
                {
                    return false;
                }
                placa.Quantidade--;
                // A plate that reaches zero is removed at once, not left with quantity zero.
                if (placa.Quantidade <= 0)
                {
                    e.Placas.Remove(placa);
                }
                return true;
            });
        }

        ///   <summary>Acrescenta a sobra cortável que um retalho deixou no mapa.</summary>
        public void EntrarSobra(string codigo, double largura, double comprimento, string mapa)
        {
            Alterar(e =>
            {
                PlacaDeRetalho placa = e.Achar(codigo, largura, comprimento);
                if (placa != null)
                {
                    placa.Quantidade++;
                }
                else
                {
                    e.Placas.Add(new PlacaDeRetalho
                    {
                        Codigo = codigo,
                        LarguraMm = largura,
                        ComprimentoMm = comprimento,
                        Quantidade = 1,
                        Observacao = "sobra do mapa " + mapa
                    });
                }
                e.Registrar("Sobra do corte", codigo, largura, comprimento, 1, mapa, null);
                return 0;
            });
        }

        ///   <summary>
        ///   Devolve ao almoxarifado o retalho que saiu no mapa - usado quando a placa
        ///   foi tirada dele e volta sem cortar.
        ///   </summary>
        public void Devolver(string codigo, double largura, double comprimento, string mapa)
        {
            Alterar(e =>
            {
                PlacaDeRetalho placa = e.Achar(codigo, largura, comprimento);
                if (placa != null)
                {
                    placa.Quantidade++;
                }
                else
                {
                    // Saiu do estoque e não está mais (mudaram o cadastro) - volta como
                    // placa solta, com uma unidade.
                    e.Placas.Add(new PlacaDeRetalho { Codigo = codigo, LarguraMm = largura, ComprimentoMm = comprimento, Quantidade = 1 });
                }
                e.Registrar("Devolução", codigo, largura, comprimento, 1, mapa, null);
                return 0;
            });
        }

        /// <summary>
        /// Baixa do estoque o retalho de cada arquivo que o operador marcou como usado.
        /// </summary>
        /// <returns>Avisos a mostrar ao operador (retalho fora do cadastro etc.).</returns>
        public static List<string> UsarDosArquivos(PastasDaProducao producao, MapaDeCorte mapa,
            IEnumerable<ArquivoDeCorteGerado> arquivos)
        {
            List<string> avisos = new List<string>();
            List<ArquivoDeCorteGerado> lista = (arquivos ?? Enumerable.Empty<ArquivoDeCorteGerado>())
                .Where(a => a != null && a.Retalho != null && !a.RetalhoBaixadoDoEstoque
                    && a.RetalhoLarguraMm > 0 && a.RetalhoComprimentoMm > 0
                    && !OpcoesDeCorte.Descartado(a)).ToList();
            if (lista.Count == 0 || producao == null)
            {
                return avisos;
            }

            try
            {
                EstoqueDeRetalhosService estoque = new EstoqueDeRetalhosService(producao);
                // A marca única de cada arquivo impede que o retalho seja baixado duas vezes.
                List<ArquivoDeCorteGerado> existentes = mapa?.Resultado?.ArquivosDeCorte
                    ?? new List<ArquivoDeCorteGerado>();
                HashSet<string> baixadosNesta = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ArquivoDeCorteGerado a in lista)
                {
                    string chave = ChaveDoRetalho(a);
                    // A physical offcut counts as already deducted if it appeared earlier in this
                    // batch or another file of the map already deducted it.
                    bool repetido = chave != null
                        && (baixadosNesta.Contains(chave)
                            || existentes.Any(x => !ReferenceEquals(x, a)
                                && x.RetalhoBaixadoDoEstoque && ChaveDoRetalho(x) == chave));
                    // A repeat is flagged at once, so the file is not offered again for
                    // deduction; otherwise the flag is set once Usar has succeeded.
                    a.RetalhoBaixadoDoEstoque = repetido;
                    if (chave != null)
                    {
                        baixadosNesta.Add(chave);
                    }
                    if (repetido)
                    {
                        continue;
                    }
                    // Each call to Usar and EntrarSobra is its own locked transaction; a failure
                    // partway through leaves earlier ones saved.
                    bool achou = estoque.Usar(a.Codigo, a.RetalhoLarguraMm, a.RetalhoComprimentoMm, mapa?.Mapa);
                    a.RetalhoBaixadoDoEstoque = true;
                    if (a.RetalhoSobraMm > 0)
                    {
                        // The leftover keeps the offcut's width and uses RetalhoSobraMm as its new
                        // length.
                        estoque.EntrarSobra(a.Codigo, a.RetalhoLarguraMm, a.RetalhoSobraMm, mapa?.Mapa);
                        avisos.Add(string.Format(
                            "Sobra do retalho {0} ({1}): {2:0} × {3:0} mm voltou ao almoxarifado - etiquete e guarde.",
                            a.Retalho, a.Codigo, a.RetalhoLarguraMm, a.RetalhoSobraMm));
                    }
                    if (!achou)
                    {
                        avisos.Add(string.Format(
                            "Retalho {0} ({1}, {2:0} × {3:0} mm) não estava no cadastro do almoxarifado.",
                            a.Retalho, a.Codigo, a.RetalhoLarguraMm, a.RetalhoComprimentoMm));
                    }
                }
            }
            catch (Exception ex)
            {
                avisos.Add("Retalhos do almoxarifado não atualizados: " + ex.Message);
            }
            return avisos;
        }

        /// <summary>
        /// Devolve ao almoxarifado os retalhos baixados de um mapa que está sendo
        /// descartado.
        /// </summary>
        public static List<string> DevolverDosArquivos(PastasDaProducao producao, MapaDeCorte mapa,
            IEnumerable<ArquivoDeCorteGerado> arquivos)
        {
            List<string> avisos = new List<string>();
            List<ArquivoDeCorteGerado> lista = (arquivos ?? Enumerable.Empty<ArquivoDeCorteGerado>())
                .Where(a => a != null && a.RetalhoBaixadoDoEstoque).ToList();
            if (lista.Count == 0 || producao == null)
            {
                return avisos;
            }

            // Files whose offcut did not go back keep their flag if the stock cannot be written.
            HashSet<ArquivoDeCorteGerado> naoDevolvidos = new HashSet<ArquivoDeCorteGerado>(lista);
            try
            {
                EstoqueDeRetalhosService estoque = new EstoqueDeRetalhosService(producao);
                List<ArquivoDeCorteGerado> existentes = mapa?.Resultado?.ArquivosDeCorte
                    ?? new List<ArquivoDeCorteGerado>();
                // All flags are cleared first, so the repeat check below only sees files of the
                // map that stay deducted.
                foreach (ArquivoDeCorteGerado a in lista)
                {
                    a.RetalhoBaixadoDoEstoque = false;
                }
                HashSet<string> devolvidosNesta = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ArquivoDeCorteGerado arquivo in lista)
                {
                    string chave = ChaveDoRetalho(arquivo);
                    // Skipped if another file still holding the deduction shares the key, because
                    // that offcut must stay out of stock.
                    bool repetido = chave != null
                        && (devolvidosNesta.Contains(chave)
                            || existentes.Any(x => x.RetalhoBaixadoDoEstoque
                                && ChaveDoRetalho(x) == chave));
                    if (repetido)
                    {
                        naoDevolvidos.Remove(arquivo);
                        continue;
                    }
                    if (chave != null)
                    {
                        devolvidosNesta.Add(chave);
                    }
                    estoque.Devolver(arquivo.Codigo, arquivo.RetalhoLarguraMm, arquivo.RetalhoComprimentoMm, mapa?.Mapa);
                    naoDevolvidos.Remove(arquivo);
                    if (arquivo.RetalhoSobraMm > 0)
                    {
                        // Reverses the leftover booked back by UsarDosArquivos: the offcut returns
                        // whole and the leftover plate leaves the stock.
                        estoque.Usar(arquivo.Codigo, arquivo.RetalhoLarguraMm, arquivo.RetalhoSobraMm, mapa?.Mapa);
                    }
                }
            }
            catch (Exception ex)
            {
                foreach (ArquivoDeCorteGerado a in naoDevolvidos)
                {
                    a.RetalhoBaixadoDoEstoque = true;
                }
                avisos.Add("Retalhos não devolvidos ao almoxarifado: " + ex.Message);
            }
            return avisos;
        }

        /// <summary>
        /// Chave que identifica um retalho físico baixado: o código do tecido mais a
        /// identidade única do retalho (<see cref="ArquivoDeCorteGerado.RetalhoFisico"/>).
        /// </summary>
        private static string ChaveDoRetalho(ArquivoDeCorteGerado a)
        {
            // Without RetalhoFisico there is no key, and such files are never treated as repeats.
            return a != null && !string.IsNullOrWhiteSpace(a.RetalhoFisico)
                ? (a.Codigo ?? "").Trim().ToUpperInvariant() + "|" + a.RetalhoFisico.Trim()
                : null;
        }

        private static JavaScriptSerializer Serializador()
        {
            // MaxJsonLength is raised because the default limit would reject a large stock file.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        private static EstoqueDeRetalhos Desserializar(string json)
        {
            // An empty or new file, such as one just made by OpenOrCreate, reads as an empty
            // stock.
            if (string.IsNullOrWhiteSpace(json))
            {
                return new EstoqueDeRetalhos();
            }
            EstoqueDeRetalhos estoque = Serializador().Deserialize<EstoqueDeRetalhos>(json) ?? new EstoqueDeRetalhos();
            if (estoque.Placas == null)
            {
                estoque.Placas = new List<PlacaDeRetalho>();
            }
            if (estoque.Movimentos == null)
            {
                estoque.Movimentos = new List<MovimentoDeRetalho>();
            }
            return estoque;
        }

        internal static string ChaveDaPlaca(PlacaDeRetalho p)
        {
            // Sizes are rounded to whole mm, so 1200.4 and 1199.6 both give 1200 and fall under
            // the same key.
            return string.Format("{0}|{1:0}|{2:0}", (p.Codigo ?? "").Trim().ToUpperInvariant(), p.LarguraMm, p.ComprimentoMm);
        }
    }
}
