/*
 * Moves the contents of production folders when a configuration change gives them new paths, then
 * rewrites the stored map files so their generated-file paths point to the new places. Comparar is
 * the preview: it builds the folder sets for both configurations and lists, for each function
 * whose path changed, the origin, the destination and a file count. Aplicar takes that list and
 * moves files folder by folder without descending into another configured folder. It then removes
 * emptied folders and the old root and returns report lines. Problems with single files become
 * warning lines instead of stopping the run.
 */
using BridaRix.Domain.Projetos;

namespace BridaRix.Application
{
    public static class ReorganizacaoDaProducao
    {
        /// <summary>
        /// Functions whose old and new paths are the same are left out, so an empty list means
        /// nothing needs moving.
        /// </summary>
        public static System.Collections.Generic.List<ReorganizacaoDaProducao.MudancaDePasta> Comparar(
            string diretorioDeTrabalho,
            ConfiguracaoDaProducao antes,
            ConfiguracaoDaProducao depois)
        {
            PastasDaProducao pastasAntes = new PastasDaProducao(diretorioDeTrabalho, antes);
            PastasDaProducao pastasDepois = new PastasDaProducao(diretorioDeTrabalho, depois);
            System.Collections.Generic.Dictionary<string, string> caminhosAntes = pastasAntes.Caminhos();
            System.Collections.Generic.Dictionary<string, string> caminhosDepois = pastasDepois.Caminhos();
            // Every configured path of both configurations. For each change the origin is taken
            // out of this list, so the count skips subfolders that belong to another function.
            System.Collections.Generic.List<string> todos = System
                .Linq
                .Enumerable
                .ToList<string>(
                    System.Linq.Enumerable.Concat<string>(caminhosAntes.Values, caminhosDepois.Values));

            System.Collections.Generic.List<ReorganizacaoDaProducao.MudancaDePasta> mudancas =
                new System.Collections.Generic.List<ReorganizacaoDaProducao.MudancaDePasta>();

            foreach (FuncaoDaProducao funcao in ConfiguracaoDaProducao.Funcoes())
            {
                // Both dictionaries are read by the function key, so every key returned by Funcoes
                // has to exist in both, or the indexer throws.
                string de = caminhosAntes[funcao.Chave];
                if (ConfiguracaoDaProducao.MesmoCaminho(de, caminhosDepois[funcao.Chave]))
                    continue;

                System.Collections.Generic.List<string> outrasPastas = System
                    .Linq
                    .Enumerable
                    .ToList<string>(
                        System.Linq.Enumerable.Where<string>(
                            todos,
                            (string caminho) => !ConfiguracaoDaProducao.MesmoCaminho(caminho, de)));

                // Arquivos is the count at preview time only. Aplicar moves whatever is present
                // when it runs.
                mudancas.Add(new ReorganizacaoDaProducao.MudancaDePasta
                {
                    Chave = funcao.Chave,
                    Rotulo = funcao.Rotulo,
                    De = de,
                    Para = caminhosDepois[funcao.Chave],
                    Arquivos = ReorganizacaoDaProducao.ContarArquivos(de, outrasPastas)
                });
            }

            return mudancas;
        }

        /// <summary>
        /// Takes the same configurations given to Comparar, plus its changes. A null or empty list
        /// returns no lines and touches nothing, not even the map files.
        /// </summary>
        public static System.Collections.Generic.List<string> Aplicar(
            string diretorioDeTrabalho,
            ConfiguracaoDaProducao antes,
            ConfiguracaoDaProducao depois,
            System.Collections.Generic.List<ReorganizacaoDaProducao.MudancaDePasta> mudancas)
        {
            System.Collections.Generic.List<string> linhas = new System.Collections.Generic.List<string>();
            if (mudancas == null || mudancas.Count == 0)
                return linhas;

            PastasDaProducao pastasAntes = new PastasDaProducao(diretorioDeTrabalho, antes);
            PastasDaProducao pastasDepois = new PastasDaProducao(diretorioDeTrabalho, depois);
            System.Collections.Generic.List<string> todos = System
                .Linq
                .Enumerable
                .ToList<string>(
                    System.Linq.Enumerable.Concat<string>(
                        pastasAntes.Caminhos().Values,
                        pastasDepois.Caminhos().Values));

            foreach (ReorganizacaoDaProducao.MudancaDePasta mudanca in mudancas)
            {
                // An origin that no longer exists is skipped without a report line.
                if (!System.IO.Directory.Exists(mudanca.De))
                    continue;

                System.Collections.Generic.List<string> protegidos;
                // Only the origin is removed from the exclusion list, so the destination is never
                // walked into, and every other configured folder stays where it is.
                int movidos = ReorganizacaoDaProducao.MoverConteudo(
                    mudanca.De,
                    mudanca.Para,
                    System.Linq.Enumerable.ToList<string>(
                        System.Linq.Enumerable.Where<string>(
                            todos,
                            (string caminho) =>
                                !ConfiguracaoDaProducao.MesmoCaminho(caminho, mudanca.De))),
                    protegidos = new System.Collections.Generic.List<string>());

                // The origin is deleted only if nothing is left in it. When files stayed behind,
                // the call does nothing and raises no error.
                ReorganizacaoDaProducao.ApagarSeVazia(mudanca.De);

                // A change that moved nothing and produced no warning adds no line.
                if (movidos == 0 && protegidos.Count == 0)
                    continue;

                // A check mark means no file stayed behind or failed, and a warning sign means
                // some did. At most 10 warnings are listed, so 13 warnings give 10 indented lines
                // plus one line saying 3 more.
                linhas.Add($"{(protegidos.Count == 0 ? "✔" : "⚠")} {mudanca.Rotulo}: {movidos} arquivo(s) → {mudanca.Para}");
                linhas.AddRange(System
                    .Linq
                    .Enumerable
                    .Select<string, string>(
                        System.Linq.Enumerable.Take<string>(protegidos, 10),
                        (string aviso) => "     " + aviso));
                if (protegidos.Count > 10)
                    linhas.Add($"     ... e mais {protegidos.Count - 10} aviso(s)");
            }

            string raizAntiga = pastasAntes.Raiz;
            string raizNova = pastasDepois.Raiz;
            // The old root is cleaned only when the root itself changed. ApagarArvoreVazia removes
            // empty folders from the bottom up, so the root survives if anything else remains in
            // it.
            if (!ConfiguracaoDaProducao.MesmoCaminho(raizAntiga, raizNova))
            {
                ReorganizacaoDaProducao.ApagarArvoreVazia(raizAntiga);
                if (System.IO.Directory.Exists(raizAntiga))
                    linhas.Add("⚠ A pasta antiga " + raizAntiga + " ficou com arquivos que não são do add-in - confira e apague à mão.");
            }

            // Os mapas guardam o caminho absoluto de cada arquivo gerado - precisam apontar
            // para o novo endereço.
            int mapasAtualizados = ReorganizacaoDaProducao.AtualizarCaminhosDosMapas(pastasDepois, mudancas, linhas);
            // This count line is always added, even for 0, once any change was passed in.
            linhas.Add($"✔ {mapasAtualizados} mapa(s) com caminhos atualizados.");

            return linhas;
        }

        /// <summary>
        /// Rewrites paths in each Mapa-*.json file found through the new folder layout, so it must
        /// run after the moves. It returns how many files were saved and appends failures to
        /// linhas.
        /// </summary>
        private static int AtualizarCaminhosDosMapas(
            PastasDaProducao producao,
            System.Collections.Generic.List<ReorganizacaoDaProducao.MudancaDePasta> mudancas,
            System.Collections.Generic.List<string> linhas)
        {
            // As pastas mais longas são trocadas antes, para que uma pasta que contém outra não
            // case primeiro; em caso de empate, vale a ordem da lista.
            System.Collections.Generic.List<ReorganizacaoDaProducao.MudancaDePasta> trocas = System
                .Linq
                .Enumerable
                .ToList<ReorganizacaoDaProducao.MudancaDePasta>(
                    System.Linq.Enumerable.OrderByDescending<ReorganizacaoDaProducao.MudancaDePasta, int>(
                        mudancas,
                        (ReorganizacaoDaProducao.MudancaDePasta m) => m.De.Length));

            // A path is rewritten only when it lies strictly under an origin. The origin's
            // trailing separator is trimmed, and a backslash or slash must follow it, compared
            // without case. So a sibling such as Cortes2 does not match Cortes, and the folder
            // path itself is left alone. With De C:\Prod\Cortes and Para D:\Cortes,
            // C:\Prod\Cortes\A\x.dxf becomes D:\Cortes\A\x.dxf.
            System.Func<string, string> trocar = (string caminho) =>
            {
                if (string.IsNullOrWhiteSpace(caminho))
                    return caminho;
                foreach (ReorganizacaoDaProducao.MudancaDePasta mudanca in trocas)
                {
                    string origem = mudanca.De.TrimEnd(new char[2] { '\\', '/' });
                    if (caminho.StartsWith(origem + "\\", System.StringComparison.OrdinalIgnoreCase)
                        || caminho.StartsWith(origem + "/", System.StringComparison.OrdinalIgnoreCase))
                    {
                        return System.IO.Path.Combine(mudanca.Para, caminho.Substring(origem.Length + 1));
                    }
                }
                return caminho;
            };

            int atualizados = 0;
            // Each file gets its own serializer, and a file is rewritten only when at least one
            // path actually changed.
            foreach (string arquivo in producao.ArquivosDeMapa("Mapa-*.json"))
            {
                try
                {
                    System.Web.Script.Serialization.JavaScriptSerializer serializador =
                        new System.Web.Script.Serialization.JavaScriptSerializer();
                    BridaRix.Domain.Consumo.MapaDeCorte mapa =
                        serializador.Deserialize<BridaRix.Domain.Consumo.MapaDeCorte>(
                            System.IO.File.ReadAllText(arquivo, System.Text.Encoding.UTF8));

                    BridaRix.Domain.Consumo.ResultadoGravadoDoMapa resultado = mapa?.Resultado;
                    // Maps with no stored result hold none of these paths, so they are skipped
                    // without counting.
                    if (resultado == null)
                        continue;

                    bool mudou = false;
                    // Wraps trocar so that mudou is set whenever a value comes back different.
                    // Null or blank values pass through unchanged.
                    System.Func<string, string> trocarEIgnora = (string caminho) =>
                    {
                        string novo = trocar(caminho);
                        if (!string.Equals(novo, caminho, System.StringComparison.Ordinal))
                            mudou = true;
                        return novo;
                    };

                    if (resultado.ArquivosDeCorte != null)
                    {
                        foreach (BridaRix.Domain.Consumo.ArquivoDeCorteGerado arquivoDeCorte in resultado.ArquivosDeCorte)
                        {
                            arquivoDeCorte.Caminho = trocarEIgnora(arquivoDeCorte.Caminho);
                            arquivoDeCorte.QrCode = trocarEIgnora(arquivoDeCorte.QrCode);
                        }
                    }

                    resultado.Relatorio = trocarEIgnora(resultado.Relatorio);
                    resultado.DocumentoDeCorte = trocarEIgnora(resultado.DocumentoDeCorte);
                    resultado.ArquivoDoEncaixe = trocarEIgnora(resultado.ArquivoDoEncaixe);

                    if (!mudou)
                        continue;

                    // Saved through GravacaoSeguraDeArquivo, with the whole map re-serialised from
                    // the object just read.
                    GravacaoSeguraDeArquivo.GravarTexto(arquivo, serializador.Serialize((object)mapa));
                    atualizados++;
                }
                catch (System.Exception excecao)
                {
                    // Only the first line of the exception message goes into the report, so one
                    // bad file gives one warning and the loop goes on.
                    linhas.Add(
                        "⚠ "
                        + System.IO.Path.GetFileName(arquivo)
                        + ": caminhos não atualizados ("
                        + excecao.Message.Split(new char[1] { '\n' })[0]
                        + ").");
                }
            }

            return atualizados;
        }

        /// <summary>
        /// Moves files from origem to destino, recursively, and returns how many moved. Subfolders
        /// matched by any path in outras through MesmoCaminho or Dentro are not entered. Warnings
        /// collect in avisos, which the caller reads afterwards.
        /// </summary>
        private static int MoverConteudo(
            string origem,
            string destino,
            System.Collections.Generic.List<string> outras,
            System.Collections.Generic.List<string> avisos)
        {
            int movidos = 0;
            // The destination is created even when there turns out to be nothing to move.
            System.IO.Directory.CreateDirectory(destino);

            foreach (string arquivo in System.IO.Directory.GetFiles(origem))
            {
                string para = System.IO.Path.Combine(destino, System.IO.Path.GetFileName(arquivo));
                // Nothing is ever overwritten: when the name already exists at the destination,
                // the source file stays where it was.
                if (System.IO.File.Exists(para))
                {
                    avisos.Add(System.IO.Path.GetFileName(arquivo) + ": já existe em " + destino + " - ficou em " + origem + ".");
                    continue;
                }
                try
                {
                    System.IO.File.Move(arquivo, para);
                    movidos++;
                }
                catch (System.Exception excecao)
                {
                    avisos.Add(System.IO.Path.GetFileName(arquivo) + ": não foi possível mover (" + excecao.Message.Split(new char[1] { '\n' })[0] + ").");
                }
            }

            foreach (string subpasta in System.IO.Directory.GetDirectories(origem))
            {
                if (System.Linq.Enumerable.Any<string>(outras, (string outra) => ConfiguracaoDaProducao.MesmoCaminho(outra, subpasta) || ConfiguracaoDaProducao.Dentro(outra, subpasta)))
                    continue;

                // Each subfolder goes to a folder of the same name under destino. It is deleted
                // afterwards only if the recursion emptied it.
                movidos += ReorganizacaoDaProducao.MoverConteudo(
                    subpasta,
                    System.IO.Path.Combine(destino, System.IO.Path.GetFileName(subpasta)),
                    outras,
                    avisos);
                ReorganizacaoDaProducao.ApagarSeVazia(subpasta);
            }

            return movidos;
        }

        /// <summary>
        /// Counts the files MoverConteudo would visit, skipping the same subfolders, for the
        /// preview.
        /// </summary>
        private static int ContarArquivos(string pasta, System.Collections.Generic.List<string> outras)
        {
            int total;
            try
            {
                if (!System.IO.Directory.Exists(pasta))
                    return 0;
                total = System.IO.Directory.GetFiles(pasta).Length;
                foreach (string subpasta in System.IO.Directory.GetDirectories(pasta))
                {
                    if (!System.Linq.Enumerable.Any<string>(outras, (string outra) => ConfiguracaoDaProducao.MesmoCaminho(outra, subpasta) || ConfiguracaoDaProducao.Dentro(outra, subpasta)))
                        total += ReorganizacaoDaProducao.ContarArquivos(subpasta, outras);
                }
            }
            catch (System.Exception)
            {
                // Any error while reading a folder turns that folder's count into 0, discarding
                // files already counted at that level. Errors in deeper folders are handled by
                // their own call.
                total = 0;
            }
            return total;
        }

        /// <summary>
        /// Deletes only an existing folder with no entries at all. Any error, such as a lock or a
        /// missing permission, is ignored.
        /// </summary>
        private static void ApagarSeVazia(string pasta)
        {
            try
            {
                if (!System.IO.Directory.Exists(pasta) || System.Linq.Enumerable.Any<string>(System.IO.Directory.EnumerateFileSystemEntries(pasta)))
                    return;
                System.IO.Directory.Delete(pasta);
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Children are handled first, so a folder holding only empty folders becomes empty and is
        /// then deleted. Any folder that holds a file stops the removal of all its ancestors.
        /// </summary>
        private static void ApagarArvoreVazia(string pasta)
        {
            try
            {
                if (!System.IO.Directory.Exists(pasta))
                    return;
                foreach (string subpasta in System.IO.Directory.GetDirectories(pasta))
                    ReorganizacaoDaProducao.ApagarArvoreVazia(subpasta);
                ReorganizacaoDaProducao.ApagarSeVazia(pasta);
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// One planned move, built by Comparar and consumed by Aplicar. Chave and Rotulo identify
        /// the function, and De and Para are the old and new paths.
        /// </summary>
        public class MudancaDePasta
        {
            public string Chave { get; set; }
            public string Rotulo { get; set; }
            public string De { get; set; }
            public string Para { get; set; }
            public int Arquivos { get; set; }
        }
    }
}
