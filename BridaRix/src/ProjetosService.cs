/*
 * Manages project folders under the working directory's projects folder. It keeps no project state
 * and rereads each project's projeto.json on every call. Creating, saving, versioning and moving
 * to or from the trash change files first, then append an event to that project's historico.jsonl
 * through a wrapper that swallows failures, so a lost history line never undoes a finished
 * operation. Many public methods start with ExigirPastaDeProjetos, which throws unless the working
 * directory reports ready. Users sharing the folder are kept apart by file-level checks: CreateNew
 * for a new ficha, a last-write timestamp comparison on save, no-overwrite copies for versions,
 * and retries when appending history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Projetos;

namespace BridaRix
{
    // =====================================================================
    // PROJETOS NO COMPUTADOR - a ficha (projeto.json) é a fonte da verdade.
    //
    // Este serviço NÃO guarda o estado dos projetos: cada chamada relê o
    // que está em disco.
    // =====================================================================
    public class ProjetosService : IProjetosService
    {
        #region Construtor

        /// <summary>
        /// The only dependency; it supplies the projects folder, its readiness state and the shared
        /// configuration (status list and subfolder names).
        /// </summary>
        public ProjetosService(IDiretorioDeTrabalhoService diretorio)
        {
            _diretorio = diretorio ?? throw new ArgumentNullException("diretorio");
        }

        /// <summary>
        /// Each method queries this afresh rather than storing its answers in the service.
        /// </summary>
        private readonly IDiretorioDeTrabalhoService _diretorio;

        #endregion

        #region Pasta de versões

        // Subpasta, ao lado do arquivo, onde as versões de cada arquivo são
        // guardadas (<arquivo>_v001_<carimbo>.cdr).
        public const string PastaDeVersoes = "_Versoes";

        private const string ExtensaoDoSinalDeUso = ".emuso";

        #endregion

        #region Projetos

        /// <summary>
        /// Every non-system subfolder is returned, including ones whose ficha is missing or
        /// unreadable; those come back with Erro set instead of being dropped.
        /// </summary>
        public IList<ProjetoEncontrado> ListarProjetos()
        {
            var pasta = ExigirPastaDeProjetos();

            var encontrados = new List<ProjetoEncontrado>();
            foreach (var dir in Directory.EnumerateDirectories(pasta))
            {
                var nomeDaPasta = Path.GetFileName(dir);

                // Subpastas de sistema (começadas por _ ou .) não são projetos.
                if (nomeDaPasta.StartsWith("_") || nomeDaPasta.StartsWith(".")) continue;

                // The timestamp is discarded; listing has no use for conflict detection.
                DateTime carimbo;
                encontrados.Add(LerProjeto(dir, out carimbo));
            }
            return encontrados.OrderBy(p => p.Modelo, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Does not throw for file problems: a missing, empty (deserializes to null) or malformed
        /// ficha yields a ProjetoEncontrado with Erro set and Projeto null. carimbo stays MinValue
        /// only when the file is absent; callers pass it back to SalvarFicha to detect edits by
        /// others.
        /// </summary>
        public ProjetoEncontrado LerProjeto(string pasta, out DateTime carimbo)
        {
            carimbo = DateTime.MinValue;
            var informe = new ProjetoEncontrado { Pasta = pasta };

            var caminhoDaFicha = CaminhoDaFicha(pasta);
            try
            {
                if (!File.Exists(caminhoDaFicha))
                {
                    informe.Erro = "Pasta sem projeto.json (não foi criada pelo addon, ou a ficha foi apagada).";
                    return informe;
                }
                // Taken before the content is read, so a write landing after this point makes the
                // later SalvarFicha comparison fail rather than silently pass.
                carimbo = File.GetLastWriteTimeUtc(caminhoDaFicha);

                var serializer = new JavaScriptSerializer();
                var lido = serializer.Deserialize<Projeto>(File.ReadAllText(caminhoDaFicha, Encoding.UTF8));
                if (lido == null)
                {
                    informe.Erro = "projeto.json vazio.";
                    return informe;
                }
                informe.Projeto = lido;
            }
            catch (Exception ex)
            {
                informe.Erro = "Não foi possível ler o projeto.json: " + ex.Message;
            }
            return informe;
        }

        /// <summary>
        /// Mutates the caller's dados in place, then rereads the project from disk so the returned
        /// object reflects exactly what was written.
        /// </summary>
        public ProjetoEncontrado CriarProjeto(Projeto dados)
        {
            if (dados == null) throw new ArgumentNullException("dados");

            var modelo = dados.Modelo?.Trim();
            string motivoDoNome;
            if (!ValidacaoDeNomes.ValidarCodigoDoModelo(modelo, out motivoDoNome))
                throw new InvalidOperationException(motivoDoNome);

            var pasta = ExigirPastaDeProjetos();
            var pastaDoProjeto = Path.Combine(pasta, modelo);
            // Only the ficha counts as an existing project: a same-named folder without
            // projeto.json is reused and receives a new ficha.
            if (File.Exists(CaminhoDaFicha(pastaDoProjeto)))
                throw new InvalidOperationException("Já existe um projeto \"" + modelo + "\".");

            DateTime carimboDaLeitura;
            // The timestamp is unused; the configuration provides the default status (first in the
            // list, null if the list is empty) and the subfolder names.
            var configuracao = _diretorio.ObterConfiguracaoCompartilhada(out carimboDaLeitura);

            // Any Guid supplied by the caller is replaced, and the ficha schema version is fixed
            // at 1.
            dados.VersaoFicha = 1;
            dados.Guid = Guid.NewGuid().ToString();
            dados.Modelo = modelo;
            if (string.IsNullOrWhiteSpace(dados.Status))
                dados.Status = configuracao.Status.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(dados.Responsavel))
                dados.Responsavel = Environment.UserName;

            // Creation and alteration get the same instant and user, so a new ficha reads as never
            // edited.
            dados.CriadoEm = dados.AlteradoEm = Projeto.Agora();
            dados.CriadoPor = dados.AlteradoPor = Environment.UserName;

            // Created before the ficha write; if the CreateNew conflict below fires, the folder is
            // left for whoever created the other ficha.
            Directory.CreateDirectory(pastaDoProjeto);

            // CreateNew: se outra pessoa criou a ficha entre o teste acima e a
            // gravação, ela não é sobrescrita.
            try
            {
                var json = Utf8SemBom.GetBytes(new JavaScriptSerializer().Serialize(dados));
                using (var arq = new FileStream(CaminhoDaFicha(pastaDoProjeto), FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    arq.Write(json, 0, json.Length);
            }
            catch (IOException) when (File.Exists(CaminhoDaFicha(pastaDoProjeto)))
            {
                throw new InvalidOperationException("Já existe um projeto \"" + modelo + "\" (acabou de ser criado por outra pessoa).");
            }

            // Runs after the ficha exists, so a failure here leaves a valid project whose missing
            // subfolders GarantirSubpastas can add later.
            foreach (var subpasta in configuracao.Subpastas)
                Directory.CreateDirectory(Path.Combine(pastaDoProjeto, subpasta));

            TentarRegistrar(pastaDoProjeto, new EventoDoProjeto { Tipo = "ProjetoCriado", Para = dados.Status });

            return LerProjeto(pastaDoProjeto, out var _);
        }

        /// <summary>
        /// Optimistic concurrency: carimboDaLeitura must equal the ficha's current UTC last-write
        /// time. Example: A reads at 10:00, B saves at 10:02, A saves; the times differ, so A gets
        /// ConflitoDeGravacaoException naming B, and can retry with forcar true to overwrite. The
        /// returned timestamp is the one to pass to the next save.
        /// </summary>
        public DateTime SalvarFicha(string pasta, Projeto projeto, DateTime carimboDaLeitura, bool forcar)
        {
            if (projeto == null) throw new ArgumentNullException("projeto");
            ExigirPastaDeProjetos();

            var arquivo = CaminhoDaFicha(pasta);
            // Lida ANTES de gravar - o alterado por de quem bateu no carimbo.
            var anterior = LerFichaOuNull(arquivo);

            // A missing ficha skips the check, so the save recreates it.
            if (!forcar && File.Exists(arquivo) && File.GetLastWriteTimeUtc(arquivo) != carimboDaLeitura)
                throw new ConflitoDeGravacaoException(anterior?.AlteradoPor, anterior?.AlteradoEm);

            // An existing Guid is kept; a new one is generated only when blank.
            projeto.VersaoFicha = 1;
            if (string.IsNullOrWhiteSpace(projeto.Guid))
                projeto.Guid = Guid.NewGuid().ToString();

            // Carimbo de alteração (quando e quem) gravado no próprio JSON.
            projeto.AlteradoEm = Projeto.Agora();
            projeto.AlteradoPor = Environment.UserName;

            GravacaoSeguraDeArquivo.GravarTexto(arquivo, new JavaScriptSerializer().Serialize(projeto));

            // Mudança de status vai para o histórico.
            var statusAnterior = anterior?.Status;
            // Compared ordinally, so a case-only change is logged. A missing or unreadable
            // previous ficha gives null here, so any non-null status logs a change from null.
            if (!string.Equals(statusAnterior, projeto.Status, StringComparison.Ordinal))
                TentarRegistrar(pasta, new EventoDoProjeto { Tipo = "StatusAlterado", De = statusAnterior, Para = projeto.Status });
            // Logged on every save, after any StatusAlterado, so a status change produces two
            // lines.
            TentarRegistrar(pasta, new EventoDoProjeto { Tipo = "FichaAlterada" });

            // Callers must keep this as their new carimboDaLeitura; reusing the old one makes
            // their next save conflict with their own write.
            return File.GetLastWriteTimeUtc(arquivo);
        }

        // Ficha do projeto no disco - null se faltar ou não puder ser lida.
        private static Projeto LerFichaOuNull(string arquivo)
        {
            try
            {
                if (!File.Exists(arquivo)) return null;
                return new JavaScriptSerializer().Deserialize<Projeto>(File.ReadAllText(arquivo, Encoding.UTF8));
            }
            catch { return null; }
        }

        #endregion

        #region Histórico do projeto

        // Linha nova no final do histórico do projeto (<projeto>\historico.jsonl),
        // com usuário e carimbo.

        public void RegistrarEvento(string pasta, EventoDoProjeto evento)
        {
            // Em and Usuario are filled only when empty, so callers can supply their own; the
            // passed evento is mutated.
            if (evento == null) throw new ArgumentNullException("evento");

            if (string.IsNullOrEmpty(evento.Em))
                evento.Em = Projeto.Agora();
            if (string.IsNullOrEmpty(evento.Usuario))
                evento.Usuario = Environment.UserName;

            // One JSON object per line; the serializer escapes newlines inside strings, so each
            // event stays on a single line.
            var linha = new JavaScriptSerializer().Serialize(evento) + "\n";
            var arquivo = Path.Combine(pasta, "historico.jsonl");

            // Append curto, com algumas tentativas se outro usuário estiver
            // gravando no mesmo histórico ao mesmo tempo.
            for (var tentativa = 1; ; tentativa++)
            {
                // Up to five attempts: the first four IOExceptions each wait 150 ms (about 600 ms
                // in total); the fifth escapes the filter and propagates. Other exception types
                // propagate at once.
                try
                {
                    File.AppendAllText(arquivo, linha, Utf8SemBom);
                    break;
                }
                catch (IOException) when (tentativa < 5)
                {
                    Thread.Sleep(150);
                }
            }
        }

        /// <summary>
        /// Every internal logging call goes through here: any failure, including the final
        /// IOException of RegistrarEvento, is discarded so history never aborts an operation
        /// already done on disk.
        /// </summary>
        private void TentarRegistrar(string pasta, EventoDoProjeto evento)
        {
            try { RegistrarEvento(pasta, evento); } catch { }
        }

        /// <summary>
        /// Returns how many configured subfolders were created; 0 when the folder doesn't exist
        /// (nothing is created) or all were already present.
        /// </summary>
        public int GarantirSubpastas(string pasta)
        {
            ExigirPastaDeProjetos();
            if (!Directory.Exists(pasta)) return 0;

            DateTime carimboDaLeitura;
            var configuracao = _diretorio.ObterConfiguracaoCompartilhada(out carimboDaLeitura);

            var criadas = new List<string>();
            foreach (var subpasta in configuracao.Subpastas)
            {
                var caminho = Path.Combine(pasta, subpasta);
                if (!Directory.Exists(caminho))
                {
                    Directory.CreateDirectory(caminho);
                    criadas.Add(subpasta);
                }
            }
            // Só projeto de verdade (ficha no lugar) registra a vinda de
            // subpastas - pasta qualquer não ganha histórico fantasma.
            if (criadas.Count > 0 && File.Exists(CaminhoDaFicha(pasta)))
                TentarRegistrar(pasta, new EventoDoProjeto { Tipo = "SubpastasCriadas", Detalhe = string.Join(", ", criadas) });
            return criadas.Count;
        }

        /// <summary>
        /// Folders come first, then files, each group sorted by name case-insensitively; a missing
        /// folder gives an empty list. Underscore folders such as _Versoes are listed unless marked
        /// hidden.
        /// </summary>
        public IList<ItemDoProjeto> ListarItens(string pasta)
        {
            var itens = new List<ItemDoProjeto>();
            var diretorio = new DirectoryInfo(pasta);
            if (!diretorio.Exists) return itens;

            foreach (var dir in diretorio.EnumerateDirectories().OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                if (Oculto(dir)) continue;
                // LastWriteTime is local time.
                itens.Add(new ItemDoProjeto { Nome = dir.Name, Caminho = dir.FullName, EhPasta = true, ModificadoEm = dir.LastWriteTime });
            }
            foreach (var arq in diretorio.EnumerateFiles().OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                if (Oculto(arq)) continue;
                // The ficha and history names are matched case-insensitively in whatever folder is
                // listed, not only the project root.
                if (ArquivosDoSistema.Any(n => string.Equals(n, arq.Name, StringComparison.OrdinalIgnoreCase))) continue;
                // Temporary files (.tmp) and names starting with "~" are left out.
                if (arq.Extension.Equals(".tmp", StringComparison.OrdinalIgnoreCase) || arq.Name.StartsWith("~")) continue;
                itens.Add(new ItemDoProjeto
                {
                    Nome = arq.Name,
                    Caminho = arq.FullName,
                    EhPasta = false,
                    TamanhoBytes = arq.Length,
                    ModificadoEm = arq.LastWriteTime
                });
            }
            return itens;
        }

        /// <summary>
        /// A leading dot counts as hidden even without the attribute, which keeps .emuso signals
        /// and .lixeira.json out of the grid.
        /// </summary>
        private static bool Oculto(FileSystemInfo item)
        {
            if (item.Name.StartsWith(".")) return true;
            return (item.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0;
        }

        // Arquivos que vivem dentro da pasta do projeto mas não são conteúdo de
        // produção - não devem aparecer na grade.
        private static readonly string[] ArquivosDoSistema =
        {
            "projeto.json",
            "historico.jsonl"
        };

        /// <summary>
        /// Maps a file path to the project owning it by taking the first folder below the projects
        /// folder. Example: projects folder P:\Projetos and file P:\Projetos\ABC123\Cortes\a.cdr
        /// give relativo "ABC123\Cortes\a.cdr", indice 6, project "ABC123". Returns null instead of
        /// throwing for anything outside, a file directly in the projects folder, a system folder
        /// or any error.
        /// </summary>
        public ProjetoEncontrado ResolverProjetoDoArquivo(string caminhoArquivo)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(caminhoArquivo)) return null;
                if (_diretorio.VerificarSituacao() != SituacaoDoDiretorioDeTrabalho.Pronto) return null;

                // The trailing separator stops a sibling such as P:\Projetos2 from passing the
                // prefix test.
                var pasta = Path.GetFullPath(_diretorio.ObterPastaDeProjetos()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var caminho = Path.GetFullPath(caminhoArquivo);
                if (!caminho.StartsWith(pasta, StringComparison.OrdinalIgnoreCase)) return null;

                var relativo = caminho.Substring(pasta.Length);
                var indice = relativo.IndexOf(Path.DirectorySeparatorChar);
                // -1 means the file sits directly in the projects folder; 0 would mean an empty
                // first segment.
                if (indice <= 0) return null;

                var pastaDoProjeto = relativo.Substring(0, indice);
                if (pastaDoProjeto.StartsWith("_") || pastaDoProjeto.StartsWith(".")) return null;

                // A folder without a ficha still returns a ProjetoEncontrado, with Erro set.
                return LerProjeto(Path.Combine(pasta, pastaDoProjeto), out var _);
            }
            catch { return null; }
        }

        // As pastas designadas do projeto: os nomes vêm da configuração
        // compartilhada e a pasta é criada se faltar.
        public string ObterPastaDeModelagem(string pastaDoProjeto)
        {
            // These four methods reread the shared configuration on each call, so a renamed
            // designated subfolder applies on the next call; the timestamp is discarded.
            DateTime _;
            var configuracao = _diretorio.ObterConfiguracaoCompartilhada(out _);
            return GarantirSubpastaDesignada(pastaDoProjeto, configuracao.SubpastaDeModelagem);
        }

        public string ObterPastaDeCortes(string pastaDoProjeto)
        {
            DateTime _;
            var configuracao = _diretorio.ObterConfiguracaoCompartilhada(out _);
            return GarantirSubpastaDesignada(pastaDoProjeto, configuracao.SubpastaDeCortes);
        }

        public string ObterPastaDeMapas(string pastaDoProjeto)
        {
            DateTime _;
            var configuracao = _diretorio.ObterConfiguracaoCompartilhada(out _);
            return GarantirSubpastaDesignada(pastaDoProjeto, configuracao.SubpastaDeMapas);
        }

        public string ObterPastaDeRelatorios(string pastaDoProjeto)
        {
            DateTime _;
            var configuracao = _diretorio.ObterConfiguracaoCompartilhada(out _);
            return GarantirSubpastaDesignada(pastaDoProjeto, configuracao.SubpastaDeRelatorios);
        }

        /// <summary>
        /// A blank configured name resolves to the project folder itself; the folder is created if
        /// missing, so the returned path exists on success.
        /// </summary>
        private static string GarantirSubpastaDesignada(string pastaDoProjeto, string subpasta)
        {
            var pasta = string.IsNullOrWhiteSpace(subpasta) ? pastaDoProjeto : Path.Combine(pastaDoProjeto, subpasta);
            Directory.CreateDirectory(pasta);
            return pasta;
        }

        #endregion

        #region Versões

        /// <summary>
        /// pastaDoProjeto is used only for the history event; the copy goes to _Versoes beside the
        /// file as &lt;base&gt;_vNNN_&lt;yyyy-MM-dd_HHmm&gt;&lt;ext&gt;.
        /// </summary>
        public VersaoCriada CriarVersao(string pastaDoProjeto, string caminhoArquivo, string comentario)
        {
            if (!File.Exists(caminhoArquivo))
                throw new FileNotFoundException("O arquivo ainda não foi salvo em disco.", caminhoArquivo);

            // _Versoes fica na mesma pasta do arquivo.
            var historico = Path.Combine(Path.GetDirectoryName(caminhoArquivo), PastaDeVersoes);
            Directory.CreateDirectory(historico);

            var nomeBase = Path.GetFileNameWithoutExtension(caminhoArquivo);
            var extensao = Path.GetExtension(caminhoArquivo);

            // Número seguinte ao maior já usado no histórico (no padrão da
            // marca), com varredura tolerante a buracos e à disputa por várias
            // máquinas ao mesmo tempo no mesmo projeto.
            var padrao = new Regex(@"^" + Regex.Escape(nomeBase) + @"_v(\d+)(_|\.|$)", RegexOptions.IgnoreCase);
            // Only names that start with the base name (any case) immediately followed by _v,
            // digits and then _, a dot or the end count. Example: Peca_v002_x.cdr and
            // Peca_v007.cdr give 7, so the next is 8; gaps are ignored. A digit run too large for
            // int makes int.Parse throw.
            var maiorIndice = Directory.EnumerateFiles(historico)
                .Select(f => padrao.Match(Path.GetFileName(f)))
                .Where(m => m.Success)
                .Select(m => int.Parse(m.Groups[1].Value))
                .DefaultIfEmpty(0)
                .Max();

            // At most 19 numbers are tried, maxIndice+1 through maxIndice+19; each taken name
            // moves to the next. {1:000} pads to three digits and widens past 999, which \d+ still
            // reads.
            for (var indice = maiorIndice + 1; indice < maiorIndice + 20; indice++)
            {
                var caminho = Path.Combine(historico,
                    string.Format("{0}_v{1:000}_{2:yyyy-MM-dd_HHmm}{3}", nomeBase, indice, DateTime.Now, extensao));
                if (File.Exists(caminho)) continue;
                try
                {
                    // overwrite false makes the copy fail rather than replace a name another
                    // machine took after the existence check.
                    File.Copy(caminhoArquivo, caminho, overwrite: false);
                }
                catch (IOException) when (File.Exists(caminho))
                {
                    continue; // outro usuário tomou o número neste instante
                }

                var versao = new VersaoCriada { Numero = indice, Caminho = caminho };
                TentarRegistrar(pastaDoProjeto, new EventoDoProjeto
                {
                    Tipo = "VersaoSalva",
                    Detalhe = string.IsNullOrWhiteSpace(comentario) ? versao.Rotulo : versao.Rotulo + " - " + comentario.Trim(),
                    Para = Path.GetFileName(caminho)
                });
                return versao;
            }
            // Reached only after every number in the window collided.
            throw new IOException("Não foi possível reservar um número de versão livre em " + historico);
        }

        #endregion

        #region Em uso - quem está no projeto

        // Arquivos do projeto abertos por outros usuários (sinais .emuso recentes).
        public IList<string> ArquivosEmUsoPorOutros(string pastaDoProjeto)
        {
            var encontrados = new List<string>();
            if (string.IsNullOrEmpty(pastaDoProjeto) || !Directory.Exists(pastaDoProjeto)) return encontrados;

            // Own signal suffix, built with Limpo so dots in machine or user names can't shift the
            // dot-based split. Example: machine PC01, user "user.x" give ".PC01.user-x.emuso".
            var minha = "." + Limpo(Environment.MachineName) + "." + Limpo(Environment.UserName) + ExtensaoDoSinalDeUso;
            // The search is recursive, so signals in _Versoes and other subfolders count too.
            foreach (var sinal in Directory.EnumerateFiles(pastaDoProjeto, "*" + ExtensaoDoSinalDeUso, SearchOption.AllDirectories))
            {
                try
                {
                    if (sinal.EndsWith(minha, StringComparison.OrdinalIgnoreCase)) continue;          // é o meu
                    // Signals whose last write is older than ValidadeDoSinal are ignored.
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(sinal) > ArquivosEmUsoService.ValidadeDoSinal) continue; // parado

                    MarcaDeUso marca = null;
                    // An unreadable signal is still counted, described as "outro usuário".
                    try { marca = new JavaScriptSerializer().Deserialize<MarcaDeUso>(File.ReadAllText(sinal, Encoding.UTF8)); }
                    catch { }

                    var arquivo = Path.GetFileName(sinal).TrimStart('.');
                    // tira só a marca técnica .<máquina>.<usuário>.emuso
                    int cortarEm = arquivo.Length, cortes = 0;
                    // Cuts the last three dots. Example: "Peca.cdr.PC01.user.emuso" (length 24)
                    // cuts at 18, 13, then 8, giving "Peca.cdr". With fewer dots LastIndexOf
                    // returns -1 and the whole name is kept.
                    while (cortes < 3 && cortarEm > 0) { cortarEm = arquivo.LastIndexOf('.', cortarEm - 1); cortes++; }
                    var nomeOriginal = cortarEm > 0 ? arquivo.Substring(0, cortarEm) : arquivo;

                    encontrados.Add(nomeOriginal + " - " + (marca != null ? marca.Descricao() : "outro usuário"));
                }
                catch { }
            }
            return encontrados;
        }

        #endregion

        #region Lixeira do projeto

        /// <summary>
        /// Moves a project folder into _Lixeira and writes a hidden marker recording its original
        /// name, who deleted it and when, so it can be listed and restored.
        /// </summary>
        public ItemDaLixeira MoverParaLixeira(string pastaDoProjeto)
        {
            var pastaDeProjetos = ExigirPastaDeProjetos();
            var origem = Path.GetFullPath(pastaDoProjeto ?? "").TrimEnd('\\', '/');

            // Só projetos de verdade (direto dentro da pasta 'Projetos') - nunca
            // uma pasta de sistema como _Lixeira ou _Templates.
            if (!string.Equals(Path.GetDirectoryName(origem), Path.GetFullPath(pastaDeProjetos).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Só projetos dentro da pasta Projetos podem ir para a lixeira.");
            if (!Directory.Exists(origem))
                throw new InvalidOperationException("A pasta do projeto não existe mais (já foi excluída por outra pessoa?).");

            // Exclusão de projeto é de alto risco: com arquivo aberto por
            // outra pessoa, avisa e não faz nada.
            var emUso = ArquivosEmUsoPorOutros(origem);
            if (emUso.Count > 0)
                throw new InvalidOperationException("Há arquivos deste projeto abertos por outras pessoas:\n\n"
                    + string.Join("\n", emUso.Take(10)) + "\n\nPeça para fecharem e tente de novo.");

            var lixeira = Path.Combine(pastaDeProjetos, "_Lixeira");
            Directory.CreateDirectory(lixeira);

            var nomeOriginal = Path.GetFileName(origem);
            var removidoEm = DateTime.Now;
            // Name is <project>__<yyyyMMdd-HHmmss>; a second deletion in the same second gets
            // "-2", then "-3", and so on.
            var destino = Path.Combine(lixeira, nomeOriginal + "__" + removidoEm.ToString("yyyyMMdd-HHmmss"));
            for (var segundo = 2; Directory.Exists(destino); segundo++)
                destino = Path.Combine(lixeira, nomeOriginal + "__" + removidoEm.ToString("yyyyMMdd-HHmmss") + "-" + segundo);

            try
            {
                // Move é instantâneo e vale para pasta com subpastas - e
                // desfazer é mover de volta.
                Directory.Move(origem, destino);
            }
            catch (IOException ex)
            {
                throw new InvalidOperationException(
                    "Não foi possível mover o projeto para a lixeira - algum arquivo ou pasta dele está aberto "
                    + "(no Corel, no Explorer ou em outro programa, neste ou em outro computador).\n\n" + ex.Message, ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new InvalidOperationException("Sem permissão para mover a pasta do projeto:\n" + ex.Message, ex);
            }

            // ExcluidoEm is a "yyyy-MM-dd HH:mm:ss" string, whose ordinal order is chronological;
            // ListarLixeira sorts on it.
            var dadosDaExclusao = new DadosDaExclusao
            {
                NomeOriginal = nomeOriginal,
                ExcluidoEm = removidoEm.ToString("yyyy-MM-dd HH:mm:ss"),
                ExcluidoPor = Environment.UserName,
                Computador = Environment.MachineName
            };
            try
            {
                // Marca oculta com o nome original, quem excluiu e quando.
                var ficha = Path.Combine(destino, ".lixeira.json");
                File.WriteAllText(ficha, new JavaScriptSerializer().Serialize(dadosDaExclusao),
                    new UTF8Encoding(false));
                // Hiding is best effort.
                try { File.SetAttributes(ficha, File.GetAttributes(ficha) | FileAttributes.Hidden); }
                catch { }
            }
            catch
            {
                // Sem a marca o projeto continua restaurável.
            }

            // The event goes into the history file now inside the trash folder, so it travels with
            // the project if restored.
            TentarRegistrar(destino, new EventoDoProjeto { Tipo = "ProjetoExcluido", De = nomeOriginal, Para = Path.GetFileName(destino) });
            return LerItemDaLixeira(destino);
        }

        /// <summary>
        /// Newest first; folders without a marker fall back to their last-write time in the same
        /// format, so they sort alongside the others.
        /// </summary>
        public IList<ItemDaLixeira> ListarLixeira()
        {
            var lixeira = Path.Combine(ExigirPastaDeProjetos(), "_Lixeira");
            if (!Directory.Exists(lixeira))
                return new List<ItemDaLixeira>();

            return Directory.EnumerateDirectories(lixeira)
                .Select(LerItemDaLixeira).OrderByDescending(i => i.ExcluidoEm, StringComparer.Ordinal).ToList();
        }

        public ProjetoEncontrado RestaurarDaLixeira(string pastaNaLixeira)
        {
            var pastaDeProjetos = ExigirPastaDeProjetos();
            var onde = ExigirDentroDaLixeira(pastaDeProjetos, pastaNaLixeira);

            var item = LerItemDaLixeira(onde);
            // NomeOriginal comes from the marker if readable, otherwise from the folder name
            // before the last "__".
            var destino = Path.Combine(pastaDeProjetos, item.NomeOriginal);
            if (Directory.Exists(destino))
                throw new InvalidOperationException("Já existe um projeto \"" + item.NomeOriginal + "\" em Projetos. "
                    + "Exclua ou renomeie o atual antes de restaurar.");

            DateTime _;
            // IOException is reworded; other exceptions from the move, such as
            // UnauthorizedAccessException, propagate unchanged.
            try { Directory.Move(onde, destino); }
            catch (IOException ex)
            {
                throw new InvalidOperationException(
                    "Não foi possível restaurar - algum arquivo da pasta está aberto.\n\n" + ex.Message, ex);
            }

            // A marca de exclusão some junto - o projeto volta idêntico ao de antes.
            try { File.Delete(Path.Combine(destino, ".lixeira.json")); }
            catch { }

            // Logged after the move, so the project's history holds both the deletion and the
            // restoration lines.
            TentarRegistrar(destino, new EventoDoProjeto { Tipo = "ProjetoRestaurado", De = Path.GetFileName(onde), Para = item.NomeOriginal });
            return LerProjeto(destino, out _);
        }

        /// <summary>
        /// Permanent deletion, limited to direct children of _Lixeira by ExigirDentroDaLixeira.
        /// </summary>
        public void ApagarDaLixeira(string pastaNaLixeira)
        {
            var onde = ExigirDentroDaLixeira(ExigirPastaDeProjetos(), pastaNaLixeira);

            // Remove atributos somente-leitura do que estiver dentro antes de
            // apagar (pastas trazidas de share às vezes vêm assim).
            foreach (var f in Directory.EnumerateFiles(onde, "*", SearchOption.AllDirectories))
            {
                // Clears attributes on files only; per-file failures are ignored and left to
                // Directory.Delete to report.
                try { File.SetAttributes(f, FileAttributes.Normal); }
                catch { }
            }
            try
            {
                Directory.Delete(onde, recursive: true);
            }
            catch (IOException ex)
            {
                // Only IOException is reworded; other exceptions from the delete propagate as they
                // are.
                throw new InvalidOperationException("Não foi possível apagar - algum arquivo da pasta está aberto.\n\n" + ex.Message, ex);
            }
        }

        // A pasta só é tratada se for mesmo um item DIRETO da lixeira - nada de
        // parâmetro solto podendo apontar para o projeto inteiro.
        private static string ExigirDentroDaLixeira(string pastaDeProjetos, string pasta)
        {
            // Trailing separators are trimmed so a path ending in "\" still matches; the trash
            // folder itself is rejected because its parent is the projects folder.
            var lixeira = Path.GetFullPath(Path.Combine(pastaDeProjetos, "_Lixeira")).TrimEnd('\\', '/');
            var alvo = Path.GetFullPath(pasta ?? "").TrimEnd('\\', '/');
            if (!string.Equals(Path.GetDirectoryName(alvo), lixeira, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("A pasta não está na lixeira de projetos.");
            if (!Directory.Exists(alvo))
                throw new InvalidOperationException("O projeto não está mais na lixeira (restaurado ou apagado por outra pessoa?).");
            return alvo;
        }

        /// <summary>
        /// Tolerates a missing or corrupt marker. Example: folder "A__B__&lt;stamp&gt;" without
        /// marker gives NomeOriginal "A__B"; a name starting with "__" is kept whole because
        /// separador must be above 0. ExcluidoPor becomes "?" and Projeto null when unreadable.
        /// </summary>
        private static ItemDaLixeira LerItemDaLixeira(string pasta)
        {
            var item = new ItemDaLixeira { Pasta = pasta };
            var nome = Path.GetFileName(pasta);

            DadosDaExclusao dados = null;
            try
            {
                var ficha = Path.Combine(pasta, ".lixeira.json");
                if (File.Exists(ficha))
                    dados = new JavaScriptSerializer().Deserialize<DadosDaExclusao>(File.ReadAllText(ficha, Encoding.UTF8));
            }
            catch { }

            var separador = nome.LastIndexOf("__", StringComparison.Ordinal);
            item.NomeOriginal = !string.IsNullOrWhiteSpace(dados?.NomeOriginal) ? dados.NomeOriginal
                : (separador > 0 ? nome.Substring(0, separador) : nome);
            // The fallback uses the marker's own format so both kinds of entries compare
            // consistently.
            item.ExcluidoEm = dados?.ExcluidoEm ?? Directory.GetLastWriteTime(pasta).ToString("yyyy-MM-dd HH:mm:ss");
            item.ExcluidoPor = dados?.ExcluidoPor ?? "?";
            item.Computador = dados?.Computador;
            item.Projeto = LerFichaOuNull(CaminhoDaFicha(pasta));
            return item;
        }

        #endregion

        #region Auxiliares

        /// <summary>
        /// Invalid file-name characters and dots become '-', and null becomes "x", because signal
        /// names are split on dots.
        /// </summary>
        private static string Limpo(string texto)
        {
            var invalidos = Path.GetInvalidFileNameChars();
            return new string((texto ?? "x").Select(c => invalidos.Contains(c) || c == '.' ? '-' : c).ToArray());
        }

        /// <summary>
        /// Returns the projects folder only when the working directory reports Pronto; otherwise
        /// throws with setup instructions.
        /// </summary>
        private string ExigirPastaDeProjetos()
        {
            if (_diretorio.VerificarSituacao() != SituacaoDoDiretorioDeTrabalho.Pronto)
                throw new InvalidOperationException(
                    "O diretório de trabalho não está pronto neste computador.\n"
                    + "Configure em: aba Config → Configurar Projetos.");
            return _diretorio.ObterPastaDeProjetos();
        }

        private static string CaminhoDaFicha(string pasta)
        {
            return Path.Combine(pasta, "projeto.json");
        }

        /// <summary>
        /// UTF-8 without BOM for the ficha and history; reads use Encoding.UTF8, which also accepts
        /// a file that has a BOM.
        /// </summary>
        private static readonly Encoding Utf8SemBom = new UTF8Encoding(false);

        #endregion
    }
}
