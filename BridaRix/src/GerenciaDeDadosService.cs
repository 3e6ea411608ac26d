/*
 * Measures, backs up, restores, cleans and wipes the add-in's data, which lives in per-PC settings
 * folders and in a shared working folder. Working-folder paths are resolved again on every call
 * through _diretorio, and a folder that cannot be resolved comes back as null. CriarBackup and the
 * wipe both build a list of pairs, each a file on disk and its name inside the zip, and hand that
 * list to GravarBackup. That method writes a .parcial file and renames it only when the archive is
 * complete. LerBackup, Restaurar and Planejar read entries back by matching them against the same
 * Raiz prefixes, so those names are the format shared by all of them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using BridaRix.Domain.Dados;
using BridaRix.Domain.Projetos;

namespace BridaRix
{
    /// <summary>
    /// Dados do IS Studio: faz backup (tudo ou escolhendo), restaura, limpa o que ficou velho e zera tudo.
    ///
    /// O backup é um .zip com pastas que espelham os caminhos reais (configurações, cadastros, projetos)
    /// mais um manifesto.json descrevendo o conteúdo. Restaurar devolve cada arquivo para a pasta
    /// correspondente deste PC.
    ///
    /// Arquivos que já vêm comprimidos (.cdr, imagens, pdf...) entram sem compressão; o resto é comprimido.
    /// O tamanho que a tela mostra é o tamanho real dos arquivos (<see cref="LocalDeDados.Tamanho"/>), não o do zip.
    ///
    /// Restaurar e zerar são destrutivos, por isso nos dois casos é tirado um backup automático antes do
    /// que vai mexer. Se esse backup falhar, nada é apagado/sobrescrito.
    /// </summary>
    public class GerenciaDeDadosService
    {
        /// <summary>Preferências desta tela: pasta dos backups e "fazer backup ao abrir".</summary>
        public const string NomeDasPreferencias = "gerencia_dados.json";

        /// <summary>Prefixo dos arquivos que esta tela cria (para mostrar no seletor e apagar os antigos).</summary>
        public const string PrefixoDosBackups = "IS-Studio-";

        /// <summary>Arquivo com o caminho gravado localmente da pasta de trabalho (fora da pasta compartilhada).</summary>
        public const string ArquivoDoCaminhoLocal = "configuracoes_projetos_local.json";

        /// <summary>Tipo do backup automático feito antes de zerar.</summary>
        public const string TipoAntesDeZerar = "AntesDeZerar";

        // --- dentro do .zip ---
        private const string RaizConfiguracoes = "configuracoes/";
        /// <summary>
        /// Prefixes of the entry names inside a backup zip. Entries are sorted by StartsWith
        /// against these prefixes, so a changed value makes older zips unreadable by Restaurar.
        /// RaizModelagem, RaizMontagens and RaizOutrosAddins all begin with RaizConfiguracoes, and
        /// LerBackup tests RaizConfiguracoes first so that one test covers all three.
        /// </summary>
        private const string RaizModelagem = "configuracoes/BridaRix/";
        private const string RaizMontagens = "configuracoes/TelroDor/";
        /// <summary>
        /// Only the wipe writes entries under this prefix and RaizDiagnostico. Restaurar has no
        /// branch for either prefix, so such entries are read past on restore, as the LEIA-ME text
        /// of a wipe backup states.
        /// </summary>
        private const string RaizOutrosAddins = "configuracoes/Outros/";
        private const string RaizCadastros = "trabalho/_IS/";
        private const string RaizProjetos = "trabalho/Projetos/";
        private const string RaizProducao = "trabalho/Producao/";
        private const string RaizDiagnostico = "diagnostico/";
        /// <summary>
        /// LerBackup refuses any zip that lacks an entry with exactly this name, and both backup
        /// writers add it after all data entries.
        /// </summary>
        private const string ArquivoDoManifesto = "manifesto.json";

        // Barra final em todos: sem ela, "C:\\Foo" bateria em "C:\\Foo-Backup" também.
        private static readonly char Separador = Path.DirectorySeparatorChar;

        /// <summary>
        /// These extensions count as "data" for the data-only options and for BytesDosDados. The
        /// comparison ignores case, and FileInfo.Extension includes the dot, so "Ficha.JSON"
        /// matches ".json".
        /// </summary>
        private static readonly HashSet<string> ExtensoesDeDados = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".json", ".jsonl" };

        /// <summary>
        /// Files with these extensions are stored with NoCompression, because compressing them
        /// again mostly costs time. Only the last extension counts, so "a.tar.7z" is checked as
        /// ".7z".
        /// </summary>
        private static readonly HashSet<string> JaComprimidos = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".cdr", ".zip", ".png", ".jpg", ".jpeg", ".pdf", ".gif", ".7z", ".rar", ".xlsx", ".docx" };

        /// <summary>
        /// Used only by Porcento, which formats with "0", so the percentage is rounded to a whole
        /// number.
        /// </summary>
        private static readonly System.Globalization.CultureInfo PtBr = new System.Globalization.CultureInfo("pt-BR");

        /// <summary>
        /// The working folder is not cached. Every helper below asks this service again, so a
        /// folder that goes offline between calls is seen as missing on the next call.
        /// </summary>
        private readonly BridaRix.Application.Interfaces.IDiretorioDeTrabalhoService _diretorio;
        /// <summary>
        /// May be null, since the constructor does not check it. Trash-bin listing and deletion
        /// then return empty results or zero instead of throwing.
        /// </summary>
        private readonly BridaRix.Application.Interfaces.IProjetosService _projetos;

        public GerenciaDeDadosService(BridaRix.Application.Interfaces.IDiretorioDeTrabalhoService diretorio,
            BridaRix.Application.Interfaces.IProjetosService projetos)
        {
            // Only the directory service is required. Without it, none of the working-folder
            // groups could be resolved.
            _diretorio = diretorio ?? throw new ArgumentNullException("diretorio");
            _projetos = projetos;
        }

        /// <summary>Pasta de configurações do BridaRix (leitura e escrita no mesmo lugar).</summary>
        public static string PastaDeConfiguracoesDoModelagem
        {
            // The preferences file NomeDasPreferencias is read from and written to this same
            // folder. That is why Restaurar skips it and the wipe keeps it.
            get { return Constants.ResolvedAssetsPath; }
        }

        /// <summary>
        /// Pasta do add-in IS Montagens, ao lado da pasta deste add-in.
        /// Vem nula se não der para descobrir.
        /// </summary>
        private static string PastaDoAddonMontagens
        {
            get
            {
                try
                {
                    // Takes the parent of the add-in folder. GetDirectoryName returns null for a
                    // drive root, and an invalid path throws; both cases end as null.
                    var raizDoSistema = Path.GetDirectoryName(Constants.PastaDoAddon);
                    // Assumes IS Montagens is installed next to this add-in, in a sibling folder
                    // named "TelroDor".
                    return string.IsNullOrEmpty(raizDoSistema) ? null : Path.Combine(raizDoSistema, "TelroDor");
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// True only when the sibling folder actually exists on disk. Restaurar and Levantar use
        /// this to decide whether the Montagens settings apply on this PC.
        /// </summary>
        public static bool MontagensInstalado
        {
            get { var p = PastaDoAddonMontagens; return p != null && Directory.Exists(p); }
        }

        /// <summary>
        /// Pasta de configurações do IS Montagens, onde as configurações dele vivem.
        /// Com o IS Montagens instalado, a pasta é preparada a partir dos Assets dele antes de ser usada.
        /// </summary>
        public static string PastaDeConfiguracoesDoMontagens
        {
            get
            {
                try
                {
                    // When not installed, the data path is still returned but not prepared, so
                    // Levantar can show it as missing. When installed, the sibling's Assets folder
                    // is passed to Preparar. Any exception gives null, which Restaurar treats as
                    // "not installed" and Planejar treats as "no target".
                    if (!MontagensInstalado)
                        return TelveLin.PastaDeDadosDoAddon.Caminho("Montagens");

                    return TelveLin.PastaDeDadosDoAddon.Preparar(
                        "Montagens", Path.Combine(PastaDoAddonMontagens, "Assets"));
                }
                catch { return null; }
            }
        }

        private string PastaDeTrabalhoOuNull()
        {
            try
            {
                // Only the Pronto status yields a path. Any other status, or an exception from the
                // service, gives null, and every caller here reads null as "working folder
                // unavailable".
                return _diretorio.VerificarSituacao() == SituacaoDoDiretorioDeTrabalho.Pronto
                    ? _diretorio.ObterCaminho()
                    : null;
            }
            catch { return null; }
        }

        private string PastaDeCadastrosOuNull()
        {
            var pasta = PastaDeTrabalhoOuNull();
            // The shared registries sit in "_IS" directly under the working folder. For a working
            // folder "W:\Trabalho", this gives "W:\Trabalho\_IS".
            return pasta == null ? null : Path.Combine(pasta, "_IS");
        }

        private string PastaDeProjetosOuNull()
        {
            var pasta = PastaDeTrabalhoOuNull();
            return pasta == null ? null : Path.Combine(pasta, "Projetos");
        }

        private string PastaDaProducaoOuNull()
        {
            // Production is reported only while the working folder itself is available. The root
            // is the Raiz property of the object returned for _diretorio; a null object or an
            // exception gives null.
            if (PastaDeTrabalhoOuNull() == null) return null;
            try { return Application.PastasDaProducao.Do(_diretorio)?.Raiz; }
            catch { return null; }
        }

        /// <summary>
        /// Pastas de corte que o usuário apontou (laser, mesa, cortados), com barra no fim, para poderem
        /// ficar de fora do backup da produção.
        /// </summary>
        private List<string> PastasDeCorteDaProducao()
        {
            // The list may be partial: if resolving throws after some paths were added, the catch
            // keeps those and returns them.
            var pastas = new List<string>();
            try
            {
                var p = Application.PastasDaProducao.Do(_diretorio);
                if (p == null) return pastas;
                // Barra no fim: StartsWith sozinho deixaria "Corte" ser protegida de "Corte2".
                foreach (var caminho in new[] { p.CaminhoCortesLaser, p.CaminhoCortesMesa, p.CaminhoCortesCortados })
                    if (!string.IsNullOrWhiteSpace(caminho))
                        pastas.Add(Path.GetFullPath(caminho).TrimEnd(Separador) + Separador);
            }
            catch { }
            return pastas;
        }

        /// <summary>
        /// Arquivos da pasta de produção que entram no backup (sempre sem o lixo).
        /// Com <paramref name="soDados"/>, os arquivos das pastas de corte ficam de fora.
        /// </summary>
        private List<FileInfo> ArquivosDaProducao(string raiz, bool soDados)
        {
            // A null or missing root gives an empty list. That lets CriarBackup and Levantar pass
            // PastaDaProducaoOuNull straight in.
            if (string.IsNullOrEmpty(raiz) || !Directory.Exists(raiz)) return new List<FileInfo>();

            // Cut folders are looked up only for data-only backups. Example: with cut folder
            // "D:\Cortes\Laser\", the file "D:\Cortes\Laser\a.cdr" is left out but
            // "D:\Cortes\Laser2\b.cdr" stays. Cut folders outside the root never match anything,
            // so they change nothing.
            var cortes = soDados ? PastasDeCorteDaProducao() : new List<string>();
            return ArquivosSeguros(new DirectoryInfo(raiz), SearchOption.AllDirectories)
                .Where(f => !EhLixo(f)
                    && !cortes.Any(c => f.FullName.StartsWith(c, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        #region Medição

        /// <summary>Mede tudo que hoje serve ou compõe o trabalho do add-in. O que não existe entra como "não existe".</summary>
        public List<LocalDeDados> Levantar(CancellationToken cancelamento = default(CancellationToken))
        {
            // Builds one LocalDeDados per group, in a fixed order for the screen. A group whose
            // folder is missing still gets an entry, with Existe false. Cancellation is checked
            // between the slower working-folder groups and once per project, not during the
            // settings groups.
            var locais = new List<LocalDeDados>();

            locais.Add(Medir(GrupoDeDados.ConfiguracoesModelagem, "Configurações do BridaRix",
                "Neste PC: filtros de exportação, nomeação, elementos, caminho da pasta de trabalho",
                PastaDeConfiguracoesDoModelagem, ArquivosDeConfiguracao(PastaDeConfiguracoesDoModelagem)));

            // May be null when the Montagens folder cannot be resolved. Medir then records an
            // empty path with Existe false, and the observation explains the add-in is not
            // installed.
            var pastaDoMontagens = PastaDeConfiguracoesDoMontagens;
            locais.Add(Medir(GrupoDeDados.ConfiguracoesMontagens, "Configurações do IS Montagens",
                "Neste PC: espaçamento/rotações do nesting, tamanhos de chapa", pastaDoMontagens,
                ArquivosDeConfiguracao(pastaDoMontagens),
                observacao: MontagensInstalado ? null : "IS Montagens não instalado neste PC"));

            var pastaDeTrabalho = PastaDeTrabalhoOuNull();
            // One message, shared as the observation of the working-folder groups, so each of them
            // explains why it is empty.
            var semTrabalho = pastaDeTrabalho == null ? "pasta de trabalho não configurada ou fora do ar" : null;

            var cadastros = PastaDeCadastrosOuNull();
            // The existence check is required here: ArquivosDosCadastros builds a DirectoryInfo
            // directly and does no null check of its own.
            locais.Add(Medir(GrupoDeDados.Cadastros, "Cadastros compartilhados (_IS)",
                "Pasta de trabalho: configuração de projetos (subpastas, status) e materiais de corte",
                cadastros, cadastros != null && Directory.Exists(cadastros) ? ArquivosDosCadastros(cadastros) : new List<FileInfo>(),
                semTrabalho));

            cancelamento.ThrowIfCancellationRequested();

            var projetos = PastaDeProjetosOuNull();
            var arquivosDosProjetos = new List<FileInfo>();
            var quantosProjetos = 0;
            if (projetos != null && Directory.Exists(projetos))
            {
                // PastasDeProjetos skips folders starting with "_" or ".", so _Lixeira is neither
                // counted as a project nor measured here. All files are taken, drawings included.
                foreach (var pasta in PastasDeProjetos(projetos))
                {
                    cancelamento.ThrowIfCancellationRequested();
                    quantosProjetos++;
                    arquivosDosProjetos.AddRange(ArquivosDoProjeto(pasta, soDados: false));
                }
            }
            var grupoDosProjetos = Medir(GrupoDeDados.Projetos, "Projetos",
                "Pasta de trabalho: um projeto por modelo - ficha, histórico, mapas, desenhos, cortes, relatórios",
                projetos, arquivosDosProjetos, semTrabalho);
            // Itens becomes the project count, and BytesDosDados the .json/.jsonl share. Example:
            // 3 project folders holding 10 MB, of which 200 KB is JSON, give Itens 3, Bytes 10 MB
            // and BytesDosDados 200 KB.
            grupoDosProjetos.Itens = quantosProjetos;
            grupoDosProjetos.BytesDosDados = arquivosDosProjetos.Where(EhDado).Sum(f => f.Length);
            locais.Add(grupoDosProjetos);

            cancelamento.ThrowIfCancellationRequested();

            // Produção: os dados são o que não está nas pastas de corte.
            var producao = PastaDaProducaoOuNull();
            // Bytes covers the whole production tree, while BytesDosDados below leaves out files
            // under the cut folders. The second figure is roughly what a data-only production
            // backup would take.
            var arquivosDaProducao = ArquivosDaProducao(producao, soDados: false);
            var grupoDaProducao = Medir(GrupoDeDados.Producao, "Produção",
                "Pasta de trabalho: mapas de corte, encaixes, entrada do PCP, relatórios e arquivos de corte",
                producao, arquivosDaProducao, semTrabalho);
            var cortesDaProducao = PastasDeCorteDaProducao();
            grupoDaProducao.BytesDosDados = arquivosDaProducao
                .Where(f => !cortesDaProducao.Any(c => f.FullName.StartsWith(c, StringComparison.OrdinalIgnoreCase)))
                .Sum(f => f.Length);
            locais.Add(grupoDaProducao);

            // The trash bin lives inside the projects folder. With no projects folder there is no
            // bin path, and the group is reported as missing.
            var lixeira = projetos == null ? null : Path.Combine(projetos, "_Lixeira");
            var arquivosDaLixeira = lixeira != null && Directory.Exists(lixeira)
                ? ArquivosSeguros(new DirectoryInfo(lixeira), SearchOption.AllDirectories).ToList()
                : new List<FileInfo>();
            // The working-folder message wins. Otherwise "vazia" is shown when the bin folder was
            // never created.
            var grupoDaLixeira = Medir(GrupoDeDados.Lixeira, "Lixeira de projetos",
                "Projetos excluídos (podem ser restaurados ou apagados de vez)", lixeira, arquivosDaLixeira,
                observacao: semTrabalho ?? (lixeira != null && !Directory.Exists(lixeira) ? "vazia" : null));
            // Itens counts top-level subfolders of the bin, one per deleted project, and is zero
            // when the bin does not exist.
            grupoDaLixeira.Existe = lixeira != null && Directory.Exists(lixeira);
            grupoDaLixeira.Itens = grupoDaLixeira.Existe
                ? SubpastasSeguras(new DirectoryInfo(lixeira)).Count()
                : 0;
            locais.Add(grupoDaLixeira);

            // Only the top level is measured, the same scope DiagnosticosAntigos uses for
            // cleaning.
            var diagnostico = BridaRix.Application.RegistroDeDiagnostico.Pasta;
            locais.Add(Medir(GrupoDeDados.Diagnostico, "Registros de diagnóstico",
                "Neste PC: registros do encaixe/documento de corte (apagados sozinhos depois de alguns dias)",
                diagnostico, Directory.Exists(diagnostico)
                    ? ArquivosSeguros(new DirectoryInfo(diagnostico), SearchOption.TopDirectoryOnly).ToList()
                    : new List<FileInfo>()));

            return locais;
        }

        private static LocalDeDados Medir(GrupoDeDados grupo, string nome, string descricao, string caminho,
            List<FileInfo> arquivos, string observacao = null)
        {
            // Existe needs both a non-empty path and an existing folder. The arguments must not be
            // null; Max runs only for a non-empty list, because Max throws on an empty sequence.
            var existe = !string.IsNullOrEmpty(caminho) && Directory.Exists(caminho);
            return new LocalDeDados
            {
                Grupo = grupo,
                Nome = nome,
                Descricao = descricao,
                Caminho = caminho ?? "",
                Existe = existe,
                Arquivos = arquivos.Count,
                Bytes = arquivos.Sum(f => f.Length),
                UltimaAlteracao = arquivos.Count == 0 ? (DateTime?)null : arquivos.Max(f => f.LastWriteTime),
                Observacao = observacao,
            };
        }

        #endregion

        #region Preferências

        /// <summary>
        /// Preferências desta tela: pasta dos backups e se/quando fazer backup ao abrir o sistema.
        /// Ficam junto das configurações do BridaRix neste PC.
        /// </summary>
        public static PreferenciasDeDados ObterPreferencias()
        {
            // Any read or parse failure is swallowed and defaults are used, so the caller always
            // gets a usable object.
            PreferenciasDeDados p = null;
            try
            {
                var caminho = Path.Combine(Constants.ResolvedAssetsPath, NomeDasPreferencias);
                if (File.Exists(caminho))
                    p = new JavaScriptSerializer().Deserialize<PreferenciasDeDados>(File.ReadAllText(caminho, Encoding.UTF8));
            }
            catch { /* padrões */ }
            p = p ?? new PreferenciasDeDados();

            // Each default fills only its own gap, so a saved file missing one field keeps the
            // others. The default backup folder is "IS Studio\Backups" under the user's Documents
            // folder.
            if (string.IsNullOrWhiteSpace(p.PastaDeBackups))
                p.PastaDeBackups = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal), "IS Studio", "Backups");
            // Anything below 1, including the 0 left by a property missing from the JSON, becomes
            // 30 days for the bin and 15 for diagnostics.
            if (p.DiasDaLixeira < 1) p.DiasDaLixeira = 30;
            if (p.DiasDoDiagnostico < 1) p.DiasDoDiagnostico = 15;
            return p;
        }

        public static void SalvarPreferencias(PreferenciasDeDados preferencias)
        {
            // Exceptions are not caught here. GravarBackup and ExecutarZerar wrap their calls so
            // that a failure to save preferences does not undo their main work.
            GravacaoSeguraDeArquivo.GravarTexto(
                Path.Combine(Constants.ResolvedAssetsPath, NomeDasPreferencias),
                new JavaScriptSerializer().Serialize(preferencias));
        }

        #endregion

        #region Backups na pasta configurada

        /// <summary>Nome sugerido para um backup (com data/hora, para várias cópias no mesmo dia).</summary>
        public static string NomeSugerido(string tipo)
        {
            // The name is PrefixoDosBackups, the type, "_", the local date as yyyy-MM-dd, "_",
            // then HHmm and ".zip". With minute resolution, two backups in the same minute get the
            // same name, so Restaurar and ExecutarZerar pass it through CaminhoLivre.
            return $"{PrefixoDosBackups}{tipo}_{DateTime.Now:yyyy-MM-dd_HHmm}.zip";
        }

        /// <summary>O mesmo caminho, ou o mesmo com _2, _3... se já existir.</summary>
        public static string CaminhoLivre(string caminho)
        {
            // Example: if "Backup.zip" and "Backup_2.zip" exist, this returns "Backup_3.zip". The
            // loop ends at the first name not taken, and a missing original is returned unchanged.
            if (!File.Exists(caminho)) return caminho;
            var pasta = Path.GetDirectoryName(caminho);
            var nome = Path.GetFileNameWithoutExtension(caminho);
            var extensao = Path.GetExtension(caminho);
            for (var i = 2; ; i++)
            {
                var candidato = Path.Combine(pasta, $"{nome}_{i}{extensao}");
                if (!File.Exists(candidato)) return candidato;
            }
        }

        /// <summary>Backups do add-in numa pasta, do mais novo para o mais antigo.</summary>
        public static List<FileInfo> ListarBackups(string pasta)
        {
            try
            {
                // Only names matching the prefix and ending in ".zip" are listed. Leftover
                // ".zip.parcial" files end in ".parcial", so they never appear. Any error gives an
                // empty list.
                if (string.IsNullOrWhiteSpace(pasta) || !Directory.Exists(pasta)) return new List<FileInfo>();
                return new DirectoryInfo(pasta).GetFiles(PrefixoDosBackups + "*.zip")
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .ToList();
            }
            catch { return new List<FileInfo>(); }
        }

        /// <summary>
        /// Apaga os backups automáticos mais antigos, mantendo os N mais novos.
        /// Só mexe nos automáticos: nunca encosta no "Antes de zerar" nem nos feitos à mão.
        /// Devolve quantos apagou.
        /// </summary>
        public static int LimparAutomaticosAntigos(string pasta, int manter)
        {
            // A zero or negative count deletes nothing rather than everything. Example: five
            // "Automatico_" backups with manter 3 delete the two oldest by last write time;
            // backups of any other type never match the pattern.
            if (manter <= 0 || string.IsNullOrWhiteSpace(pasta) || !Directory.Exists(pasta)) return 0;

            var apagados = 0;
            try
            {
                var antigos = new DirectoryInfo(pasta).GetFiles(PrefixoDosBackups + "Automatico_*.zip")
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .Skip(manter)
                    .ToList();
                foreach (var f in antigos)
                {
                    // A file that cannot be deleted is skipped and not counted, so the result can
                    // be lower than the number of old files.
                    try { f.Delete(); apagados++; }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return apagados;
        }

        #endregion

        #region Backup

        /// <summary>
        /// Gera o .zip. Cada arquivo copiado entra no manifesto; os que não puderam ser lidos (em uso,
        /// sem permissão) vão para "ignorados" e NÃO entram no zip - ficam visíveis na tela e no LEIA-ME,
        /// e o chamador decide o que fazer com um backup incompleto.
        /// </summary>
        public ResultadoDoBackup CriarBackup(OpcoesDeBackup opcoes, string arquivoZip, IProgress<string> progresso,
            CancellationToken cancelamento)
        {
            // opcoes.Algum must be true; an empty selection is refused before anything is listed
            // or written.
            if (opcoes == null || !opcoes.Algum) throw new ArgumentException("Escolha o que entra no backup.");
            if (string.IsNullOrWhiteSpace(arquivoZip)) throw new ArgumentException("Arquivo do backup não informado.");

            // The manifest flags record what was actually asked for. Choosing complete projects
            // clears DadosDosProjetos, so the manifest never claims both, and production works the
            // same way.
            var manifesto = new ManifestoDoBackup
            {
                Tipo = opcoes.Tipo,
                CriadoEm = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                Usuario = Environment.UserName,
                Computador = Environment.MachineName,
                VersaoDoAddin = Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
                PastaDeTrabalho = PastaDeTrabalhoOuNull(),
                Configuracoes = opcoes.Configuracoes,
                Cadastros = opcoes.Cadastros,
                DadosDosProjetos = opcoes.DadosDosProjetos && !opcoes.ProjetosCompletos,
                ProjetosCompletos = opcoes.ProjetosCompletos,
                DadosDaProducao = opcoes.DadosDaProducao && !opcoes.ProducaoCompleta,
                ProducaoCompleta = opcoes.ProducaoCompleta,
            };

            if (progresso != null) progresso.Report("Listando os arquivos...");

            // caminho do arquivo no disco -> caminho dentro do zip
            var itens = new List<KeyValuePair<FileInfo, string>>();

            // Only top-level .json files of each settings folder are taken, stored flat as root
            // plus file name. A Montagens folder that resolves to null yields an empty list.
            if (opcoes.Configuracoes)
            {
                foreach (var f in ArquivosDeConfiguracao(PastaDeConfiguracoesDoModelagem))
                    itens.Add(new KeyValuePair<FileInfo, string>(f, RaizModelagem + f.Name));
                foreach (var f in ArquivosDeConfiguracao(PastaDeConfiguracoesDoMontagens))
                    itens.Add(new KeyValuePair<FileInfo, string>(f, RaizMontagens + f.Name));
            }

            // The check comes after the settings are listed but before any working-folder group is
            // read, and it throws so the caller can show the message.
            if ((opcoes.Cadastros || opcoes.Projetos || opcoes.Producao) && PastaDeTrabalhoOuNull() == null)
                throw new InvalidOperationException(
                    "A pasta de trabalho não está configurada ou não está acessível neste PC.\n" +
                    "Desmarque cadastros e projetos, ou configure em: aba Config → Configurar Projetos.");

            if (opcoes.Cadastros)
            {
                var cadastros = PastaDeCadastrosOuNull();
                // Directory.Exists returns false for null, so a missing registries folder is
                // simply skipped.
                if (Directory.Exists(cadastros))
                    foreach (var f in ArquivosDosCadastros(cadastros))
                        itens.Add(new KeyValuePair<FileInfo, string>(f, RaizCadastros + Relativo(cadastros, f.FullName)));
            }

            if (opcoes.Projetos)
            {
                var projetos = PastaDeProjetosOuNull();
                if (Directory.Exists(projetos))
                    foreach (var pasta in PastasDeProjetos(projetos))
                    {
                        cancelamento.ThrowIfCancellationRequested();
                        // The project name is recorded before its files, so a project with no
                        // qualifying file still appears in the manifest. Zip names are relative to
                        // the projects folder: "W:\Projetos\Mesa\ficha.json" becomes
                        // "trabalho/Projetos/Mesa/ficha.json", and the first segment after the
                        // root is the project name that LerBackup and Restaurar read back.
                        manifesto.Projetos.Add(pasta.Name);
                        foreach (var f in ArquivosDoProjeto(pasta, soDados: !opcoes.ProjetosCompletos))
                            itens.Add(new KeyValuePair<FileInfo, string>(f, RaizProjetos + Relativo(projetos, f.FullName)));
                    }
            }

            if (opcoes.Producao)
            {
                cancelamento.ThrowIfCancellationRequested();
                var producao = PastaDaProducaoOuNull();
                // ArquivosDaProducao handles a null root itself, so an unresolved production
                // folder simply adds nothing.
                foreach (var f in ArquivosDaProducao(producao, soDados: !opcoes.ProducaoCompleta))
                    itens.Add(new KeyValuePair<FileInfo, string>(
                        f, RaizProducao + Relativo(producao, f.FullName)));
            }

            // Só o backup feito à mão e o automático ficam lembrados como o "último backup".
            var ultimoEscolhido = opcoes.Tipo == "Backup" || opcoes.Tipo == "Automatico";
            return GravarBackup(itens, manifesto, arquivoZip, progresso, cancelamento,
                lembrarComoUltimoBackup: ultimoEscolhido);
        }

        /// <summary>
        /// Grava o .zip com um manifesto já montado. Vai para um .parcial e só vira o arquivo definitivo
        /// no fim, para nunca sobrar um zip pela metade passando por backup válido.
        /// </summary>
        private ResultadoDoBackup GravarBackup(List<KeyValuePair<FileInfo, string>> itens, ManifestoDoBackup manifesto,
            string arquivoZip, IProgress<string> progresso, CancellationToken cancelamento, bool lembrarComoUltimoBackup)
        {
            // Arquivo is set before writing, so a cancelled result still carries the intended path
            // even though no file exists there.
            var resultado = new ResultadoDoBackup { Arquivo = arquivoZip };
            Directory.CreateDirectory(Path.GetDirectoryName(arquivoZip));

            var parcial = arquivoZip + ".parcial";
            try
            {
                // The partial file is opened exclusively. ZipArchive in Create mode writes the
                // entries one after another into this stream.
                using (var saida = new FileStream(parcial, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var zip = new ZipArchive(saida, ZipArchiveMode.Create))
                {
                    // Progress is measured in bytes already handled, using the lengths taken when
                    // the files were listed. Example: files of 100, 300 and 600 bytes show 0%, 10%
                    // and 40% as each one starts.
                    var totalDeBytes = itens.Sum(i => i.Key.Length);
                    var ja = 0L;

                    for (var i = 0; i < itens.Count; i++)
                    {
                        if (cancelamento.IsCancellationRequested) { resultado.Cancelado = true; break; }
                        var origem = itens[i].Key;
                        var nomeNoZip = itens[i].Value;
                        // The shown name drops the first segment of the zip name, so
                        // "trabalho/Projetos/A/x.json" is shown as "Projetos/A/x.json".
                        if (progresso != null)
                            progresso.Report($"Copiando {i + 1:N0} de {itens.Count:N0} " +
                                             $"({Porcento(ja, totalDeBytes)}): {nomeNoZip.Substring(nomeNoZip.IndexOf('/') + 1)}");

                        FileStream fluxo;
                        try
                        {
                            // ReadWrite and Delete sharing lets files that another program holds
                            // open for writing still be read. Only a failure to open is tolerated;
                            // an error during the copy reaches the outer catch, which removes the
                            // partial file and rethrows.
                            fluxo = new FileStream(origem.FullName, FileMode.Open, FileAccess.Read,
                                FileShare.ReadWrite | FileShare.Delete);
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        {
                            // A skipped file is listed with its reason, and its size still
                            // advances the progress so the percentage keeps moving.
                            resultado.Ignorados.Add(nomeNoZip.Substring(nomeNoZip.IndexOf('/') + 1) + " - " + ex.Message);
                            ja += origem.Length;
                            continue;
                        }

                        using (fluxo)
                        {
                            // Compression is chosen per extension, and the entry keeps the source
                            // file's last write time.
                            var entrada = zip.CreateEntry(nomeNoZip,
                                JaComprimidos.Contains(origem.Extension) ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
                            entrada.LastWriteTime = origem.LastWriteTime;
                            using (var destino = entrada.Open()) fluxo.CopyTo(destino, 64 * 1024);
                            resultado.Arquivos++;
                            // The byte total uses the stream length at copy time, which can differ
                            // from the length recorded when the files were listed.
                            resultado.Bytes += fluxo.Length;
                        }
                        ja += origem.Length;
                    }

                    // The manifest is written after the loop, so the file count, byte total and
                    // skipped list are final. It is also written when cancelled, so the archive
                    // closes in a consistent state before it is removed.
                    manifesto.Arquivos = resultado.Arquivos;
                    manifesto.Bytes = resultado.Bytes;
                    manifesto.Ignorados = resultado.Ignorados;

                    EscreverTexto(zip, ArquivoDoManifesto,
                        new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(manifesto));
                    EscreverTexto(zip, "LEIA-ME.txt", LeiaMe(manifesto, resultado.Cancelado));
                }

                // On cancel the partial file is deleted and nothing replaces an existing file at
                // arquivoZip.
                if (resultado.Cancelado)
                {
                    TentarApagar(parcial);
                    return resultado;
                }

                // The rename happens only after the using block has closed the archive, so the
                // final name never holds an incomplete zip.
                if (File.Exists(arquivoZip)) File.Delete(arquivoZip);
                File.Move(parcial, arquivoZip);
                resultado.BytesDoZip = new FileInfo(arquivoZip).Length;
            }
            catch
            {
                // Any failure, including one in the rename, removes the partial file before the
                // exception goes on to the caller.
                TentarApagar(parcial);
                throw;
            }

            // Saving the "last backup" is best effort. A preference failure never turns a
            // completed backup into a reported failure.
            if (lembrarComoUltimoBackup)
            {
                try
                {
                    var p = ObterPreferencias();
                    p.UltimoBackupEm = manifesto.CriadoEm;
                    p.UltimoBackupArquivo = arquivoZip;   // sai junto do manifesto: aponta este exato arquivo
                    SalvarPreferencias(p);
                }
                catch { }
            }

            return resultado;
        }

        private static string LeiaMe(ManifestoDoBackup m, bool cancelado)
        {
            // Builds a plain-text summary from the manifest alone, so the same text serves normal
            // backups, restore safety copies and wipe backups.
            var sb = new StringBuilder();
            sb.AppendLine("IS Studio - " + m.Tipo + " de " + m.CriadoEm + " - " + m.Usuario + " @ " + m.Computador);
            if (cancelado) sb.AppendLine("ATENÇÃO: backup CANCELADO - incompleto.");
            // Wipe backups explain which of their roots the restore screen will not bring back.
            if (m.Tipo == TipoAntesDeZerar)
            {
                sb.AppendLine("Feito automaticamente pelo \"Zerar sistema\": tem TUDO o que foi apagado.");
                sb.AppendLine("A tela Restaurar devolve configurações do BridaRix/Montagens, cadastros, projetos e produção.");
                sb.AppendLine("configuracoes/Outros (outros add-ins) e diagnostico/ não são restaurados pela tela: copie à mão se precisar.");
            }
            sb.AppendLine();
            sb.AppendLine("Conteúdo:");
            if (m.Configuracoes) sb.AppendLine("  configuracoes/BridaRix e TelroDor - configurações dos add-ins (%APPDATA%\\IS Studio)");
            if (m.Cadastros) sb.AppendLine("  trabalho/_IS - cadastros compartilhados (config.json, materiais.json)");
            // The counts come from m.Projetos, which CriarBackup fills with every project folder
            // visited, even ones that contributed no files.
            if (m.ProjetosCompletos) sb.AppendLine($"  trabalho/Projetos - {m.Projetos.Count} projeto(s) COMPLETOS");
            else if (m.DadosDosProjetos) sb.AppendLine($"  trabalho/Projetos - dados de {m.Projetos.Count} projeto(s) (.json/.jsonl, sem desenhos)");
            if (m.ProducaoCompleta) sb.AppendLine("  trabalho/Producao - produção COMPLETA (mapas, encaixes, relatórios e arquivos de corte)");
            else if (m.DadosDaProducao) sb.AppendLine("  trabalho/Producao - mapas de corte, encaixes, entrada do PCP e relatórios (sem os arquivos de corte)");
            sb.AppendLine();
            sb.AppendLine("Pasta de trabalho de origem: " + (m.PastaDeTrabalho ?? "-"));
            // The size shown is the sum of the original file sizes, formatted by
            // LocalDeDados.Tamanho, not the size of the zip.
            sb.AppendLine($"{m.Arquivos:N0} arquivo(s), {LocalDeDados.Tamanho(m.Bytes)}.");
            if (m.Ignorados.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"{m.Ignorados.Count} arquivo(s) NÃO copiados (em uso ou sem permissão):");
                foreach (var i in m.Ignorados) sb.AppendLine("  " + i);
            }
            sb.AppendLine();
            sb.AppendLine("Para restaurar: BridaRix → aba Config → Dados e backup → Restaurar.");
            return sb.ToString();
        }

        #endregion

        #region Restaurar

        /// <summary>O que tem dentro do backup, sem abrir nada para gravar.</summary>
        public ConteudoDoBackup LerBackup(string arquivoZip)
        {
            // Reads the archive without writing anything. The SortedSet gives distinct project
            // names in order, ignoring case, the way Windows compares folder names.
            var conteudo = new ConteudoDoBackup { Arquivo = arquivoZip };
            var projetos = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var zip = ZipFile(arquivoZip))
            {
                var entrada = zip.GetEntry(ArquivoDoManifesto);
                if (entrada == null) throw new InvalidOperationException("Este arquivo não é um backup do IS Studio (sem manifesto.json).");

                using (var leitor = new StreamReader(entrada.Open(), Encoding.UTF8))
                    conteudo.Manifesto = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<ManifestoDoBackup>(leitor.ReadToEnd());
                if (conteudo.Manifesto == null) throw new InvalidOperationException("manifesto.json vazio.");
                // Manifests with Versao above 1 are refused before any entry is examined.
                if (conteudo.Manifesto.Versao > 1)
                    throw new InvalidOperationException("Backup feito por uma versão mais nova do add-in - atualize antes de restaurar.");

                foreach (var e in zip.Entries)
                {
                    // Entries ending in "/" are directory markers and carry no content.
                    if (e.FullName.EndsWith("/")) continue;
                    if (e.FullName.StartsWith(RaizConfiguracoes, StringComparison.OrdinalIgnoreCase))
                    {
                        conteudo.ArquivosDeConfiguracao++;
                        // Tells the caller whether the backup carries the file holding a PC's
                        // working-folder path, so the screen can offer
                        // IncluirCaminhoDaPastaDeTrabalho.
                        if (e.FullName.Equals(RaizModelagem + ArquivoDoCaminhoLocal, StringComparison.OrdinalIgnoreCase))
                            conteudo.TemCaminhoDaPastaDeTrabalho = true;
                        if (e.FullName.StartsWith(RaizMontagens, StringComparison.OrdinalIgnoreCase))
                            conteudo.TemConfiguracoesDoMontagens = true;
                    }
                    else if (e.FullName.StartsWith(RaizCadastros, StringComparison.OrdinalIgnoreCase)) conteudo.ArquivosDeCadastro++;
                    else if (e.FullName.StartsWith(RaizProducao, StringComparison.OrdinalIgnoreCase)) conteudo.ArquivosDaProducao++;
                    else if (e.FullName.StartsWith(RaizProjetos, StringComparison.OrdinalIgnoreCase))
                    {
                        conteudo.ArquivosDeProjetos++;
                        // Example: "trabalho/Projetos/Mesa/ficha.json" adds "Mesa". A file
                        // directly under the root has no "/" after it (index -1) and names no
                        // project; a leading "/" (index 0) is also ignored.
                        var resto = e.FullName.Substring(RaizProjetos.Length);
                        var primeiraPasta = resto.IndexOf('/');
                        if (primeiraPasta > 0) projetos.Add(resto.Substring(0, primeiraPasta));
                    }
                }
            }
            conteudo.Projetos = projetos.ToList();
            return conteudo;
        }

        /// <summary>
        /// Restaura do backup nas pastas atuais (ela mesma é o destino - vale de um PC para outro onde
        /// o %APPDATA% é outro, porque o manifesto não aponta para caminhos fixos de origem).
        ///
        /// Antes de sobrescrever qualquer coisa, guarda os arquivos que seriam substituídos num backup
        /// ("Antes de restaurar") na pasta indicada - se ela estiver indisponível, aborta antes
        /// de tocar no disco.
        /// </summary>
        public ResultadoDaRestauracao Restaurar(string arquivoZip, OpcoesDeRestauracao opcoes, string pastaDaCopia,
            IProgress<string> progresso, CancellationToken cancelamento)
        {
            // All destination folders are resolved once, before the zip is opened, so every entry
            // is checked against the same paths.
            var resultado = new ResultadoDaRestauracao();
            var pastaModelagem = PastaDeConfiguracoesDoModelagem;
            var pastaMontagens = PastaDeConfiguracoesDoMontagens;
            var pastaCadastros = PastaDeCadastrosOuNull();
            var pastaProjetos = PastaDeProjetosOuNull();
            var pastaProducao = PastaDaProducaoOuNull();
            // null = todos os projetos do backup; senão só os marcados na tela (comparação sem caixa,
            // como o Windows compara pastas)
            var somenteProjetos = opcoes.SomenteProjetos == null ? null
                : new HashSet<string>(opcoes.SomenteProjetos, StringComparer.OrdinalIgnoreCase);

            // Same guard as CriarBackup, raised before the zip is even opened.
            if ((opcoes.Cadastros || opcoes.Projetos || opcoes.Producao)
                && PastaDeTrabalhoOuNull() == null)
                throw new InvalidOperationException(
                    "A pasta de trabalho não está configurada ou não está acessível neste PC.\n" +
                    "Configure em: aba Config → Configurar Projetos (ou restaure só as configurações).");

            // The archive stays open through all three phases, because phase 3 reads entry content
            // directly from it.
            using (var zip = ZipFile(arquivoZip))
            {
                // 1) decide o que entra no restauro e o que já existe perto de ser substituído
                var aRestaurar = new List<KeyValuePair<ZipArchiveEntry, string>>();
                var montagensAvisado = false;
                foreach (var e in zip.Entries)
                {
                    if (e.FullName.EndsWith("/")) continue;
                    string destino = null;
                    // The file holding this PC's working-folder path is skipped unless the caller
                    // asked for it, and the preferences file is always skipped. Destino returns
                    // null for names that would leave the folder, and such entries are dropped
                    // further down.
                    if (opcoes.Configuracoes && e.FullName.StartsWith(RaizModelagem, StringComparison.OrdinalIgnoreCase))
                    {
                        var rel = e.FullName.Substring(RaizModelagem.Length);
                        // O caminho da pasta de trabalho é local de cada PC: por padrão fica o deste.
                        if (!opcoes.IncluirCaminhoDaPastaDeTrabalho && rel.Equals(ArquivoDoCaminhoLocal, StringComparison.OrdinalIgnoreCase))
                            continue;
                        // As preferências desta tela são locais de cada PC: a cópia do backup não é restaurada.
                        if (rel.Equals(NomeDasPreferencias, StringComparison.OrdinalIgnoreCase)) continue;
                        destino = Destino(pastaModelagem, rel);
                    }
                    else if (opcoes.Configuracoes && e.FullName.StartsWith(RaizMontagens, StringComparison.OrdinalIgnoreCase))
                    {
                        // Sem o IS Montagens neste PC, as configurações dele ficam de fora (com um aviso só).
                        if (pastaMontagens == null || !MontagensInstalado)
                        {
                            // The flag limits the warning to one message, however many Montagens
                            // entries the zip holds.
                            if (!montagensAvisado)
                                resultado.Avisos.Add("IS Montagens não está instalado neste PC - as configurações dele foram puladas.");
                            montagensAvisado = true;
                            continue;
                        }
                        destino = Destino(pastaMontagens, e.FullName.Substring(RaizMontagens.Length));
                    }
                    else if (opcoes.Cadastros && e.FullName.StartsWith(RaizCadastros, StringComparison.OrdinalIgnoreCase))
                        destino = Destino(pastaCadastros, e.FullName.Substring(RaizCadastros.Length));
                    else if (opcoes.Producao && e.FullName.StartsWith(RaizProducao, StringComparison.OrdinalIgnoreCase))
                        destino = Destino(pastaProducao, e.FullName.Substring(RaizProducao.Length));
                    else if (opcoes.Projetos && e.FullName.StartsWith(RaizProjetos, StringComparison.OrdinalIgnoreCase))
                    {
                        // The first path segment is the project folder. Entries with no project
                        // segment are dropped, and when SomenteProjetos was given, only the listed
                        // projects pass, ignoring case.
                        var rel = e.FullName.Substring(RaizProjetos.Length);
                        var umPasso = rel.IndexOf('/');
                        if (umPasso <= 0 || (somenteProjetos != null && !somenteProjetos.Contains(rel.Substring(0, umPasso))))
                            continue;
                        destino = Destino(pastaProjetos, rel);
                    }
                    // Null means either that the group was not requested or that the entry's path
                    // was refused by Destino.
                    if (destino == null) continue;

                    // Existing files are left alone unless overwriting was chosen, so the safety
                    // copy below can only hold anything when Sobrescrever is true.
                    if (File.Exists(destino) && !opcoes.Sobrescrever) { resultado.Mantidos++; continue; }
                    aRestaurar.Add(new KeyValuePair<ZipArchiveEntry, string>(e, destino));
                }

                // Taken before any write, so the safety copy holds the files exactly as they were
                // before the restore.
                var seraSobrescrito = aRestaurar.Where(p => File.Exists(p.Value)).ToList();

                // 2) backup de segurança do que vai ser sobrescrito - só se tiver onde guardar
                if (seraSobrescrito.Count > 0)
                {
                    if (progresso != null)
                        progresso.Report($"Guardando cópia de segurança de {seraSobrescrito.Count:N0} arquivo(s) atuais...");

                    // If the copy folder cannot be created or written to, the exception leaves
                    // this method before any destination file is touched.
                    Directory.CreateDirectory(pastaDaCopia);
                    var zipDaCopia = CaminhoLivre(Path.Combine(pastaDaCopia, NomeSugerido("AntesDeRestaurar")));
                    // The flags follow which roots actually appear. Whole files are copied, so the
                    // complete variants are set rather than the data-only ones.
                    var manifestoDaCopia = new ManifestoDoBackup
                    {
                        Tipo = "AntesDeRestaurar",
                        CriadoEm = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                        Usuario = Environment.UserName,
                        Computador = Environment.MachineName,
                        VersaoDoAddin = Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
                        PastaDeTrabalho = PastaDeTrabalhoOuNull(),
                        Configuracoes = seraSobrescrito.Any(p => p.Key.FullName.StartsWith(RaizConfiguracoes, StringComparison.OrdinalIgnoreCase)),
                        Cadastros = seraSobrescrito.Any(p => p.Key.FullName.StartsWith(RaizCadastros, StringComparison.OrdinalIgnoreCase)),
                        ProjetosCompletos = seraSobrescrito.Any(p => p.Key.FullName.StartsWith(RaizProjetos, StringComparison.OrdinalIgnoreCase)),
                        ProducaoCompleta = seraSobrescrito.Any(p => p.Key.FullName.StartsWith(RaizProducao, StringComparison.OrdinalIgnoreCase)),
                    };

                    var parcial = zipDaCopia + ".parcial";
                    using (var saida = new FileStream(parcial, FileMode.Create, FileAccess.Write, FileShare.None))
                    using (var novoZip = new ZipArchive(saida, ZipArchiveMode.Create))
                    {
                        var feitos = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var par in seraSobrescrito)
                        {
                            var info = new FileInfo(par.Value);
                            // Each copy keeps the entry name it had in the backup being restored,
                            // so this safety zip can itself be restored through the same roots.
                            var nova = novoZip.CreateEntry(par.Key.FullName,
                                JaComprimidos.Contains(info.Extension) ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
                            nova.LastWriteTime = info.LastWriteTime;
                            using (var fluxo = new FileStream(info.FullName, FileMode.Open, FileAccess.Read,
                                FileShare.ReadWrite | FileShare.Delete))
                            using (var destino = nova.Open())
                                fluxo.CopyTo(destino, 64 * 1024);

                            manifestoDaCopia.Arquivos++;
                            manifestoDaCopia.Bytes += info.Length;
                            if (par.Key.FullName.StartsWith(RaizProjetos, StringComparison.OrdinalIgnoreCase))
                            {
                                var resto = par.Key.FullName.Substring(RaizProjetos.Length);
                                // Collects the project names for the safety copy's manifest from
                                // the segment after RaizProjetos.
                                feitos.Add(resto.Substring(0, resto.IndexOf('/')));
                            }
                        }
                        manifestoDaCopia.Projetos = feitos.ToList();

                        EscreverTexto(novoZip, ArquivoDoManifesto,
                            new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(manifestoDaCopia));
                        EscreverTexto(novoZip, "LEIA-ME.txt", LeiaMe(manifestoDaCopia, false));
                    }
                    // Same partial-then-rename step as GravarBackup. The path is reported only
                    // after the rename succeeds.
                    if (File.Exists(zipDaCopia)) File.Delete(zipDaCopia);
                    File.Move(parcial, zipDaCopia);
                    resultado.CopiaDeSeguranca = zipDaCopia;
                }

                // 3) grava de volta - arquivo por arquivo, para dar progresso e apontar o que não deu
                for (var i = 0; i < aRestaurar.Count; i++)
                {
                    // Cancellation is checked between files. Files already written stay restored,
                    // and Cancelado tells the caller the restore is incomplete.
                    if (cancelamento.IsCancellationRequested) { resultado.Cancelado = true; break; }
                    var entrada = aRestaurar[i].Key;
                    var destino = aRestaurar[i].Value;
                    if (progresso != null)
                        progresso.Report($"Restaurando {i + 1:N0} de {aRestaurar.Count:N0}: {entrada.FullName.Substring(entrada.FullName.IndexOf('/') + 1)}");
                    try
                    {
                        // A failure on one file is recorded in Falhas and the loop moves on, so
                        // one locked file does not stop the rest.
                        GravarEntrada(entrada, destino);
                        resultado.Gravados++;
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        resultado.Falhas.Add(destino + " - " + ex.Message);
                    }
                }
            }
            return resultado;
        }

        /// <summary>
        /// Caminho de um item do zip junto à sua pasta, sem deixar sair (nada de "..").
        /// O zip é feito por este add-in, mas pode ser editado à mão: é barato garantir.
        /// </summary>
        private static string Destino(string pastaBase, string relativoNoZip)
        {
            // Null or empty inputs give null, which callers read as "skip this entry".
            if (string.IsNullOrEmpty(pastaBase) || string.IsNullOrEmpty(relativoNoZip)) return null;
            var baseComBarra = Path.GetFullPath(pastaBase).TrimEnd(Separador) + Separador;
            // Example: base "C:\Dados" with "a/b.json" gives "C:\Dados\a\b.json". With
            // "../x.json", GetFullPath resolves to "C:\x.json", which does not start with
            // "C:\Dados\", so null is returned.
            var destino = Path.GetFullPath(Path.Combine(baseComBarra, relativoNoZip.Replace('/', Separador)));
            return destino.StartsWith(baseComBarra, StringComparison.OrdinalIgnoreCase) ? destino : null;
        }

        private static void GravarEntrada(ZipArchiveEntry entrada, string destino)
        {
            // The temporary file sits next to the target and is named "." + file name + "." + a
            // GUID + ".tmp". CreateNew therefore never collides, EhLixo keeps such files out of
            // backups, and TemporariosEsquecidos finds any that are left behind.
            var pasta = Path.GetDirectoryName(destino);
            Directory.CreateDirectory(pasta);
            var parcial = Path.Combine(pasta, "." + Path.GetFileName(destino) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var origem = entrada.Open())
                using (var arquivo = new FileStream(parcial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    origem.CopyTo(arquivo, 64 * 1024);

                // A new file is simply renamed into place. An existing one goes through
                // File.Replace, and if that throws IOException or PlatformNotSupportedException,
                // an overwriting copy is used instead.
                if (!File.Exists(destino))
                {
                    File.Move(parcial, destino);
                    return;
                }
                try { File.Replace(parcial, destino, null); }
                catch (Exception ex) when (ex is IOException || ex is PlatformNotSupportedException)
                { File.Copy(parcial, destino, true); }
            }
            finally { TentarApagar(parcial); }
        }

        #endregion

        #region Limpeza

        /// <summary>Conta o que a limpeza levaria: lixeira antiga, diagnósticos antigos e temporários esquecidos.</summary>
        public ResumoDaLimpeza AnalisarLimpeza(int diasDaLixeira, int diasDoDiagnostico)
        {
            // Uses the same selectors as the Limpar methods, so the preview counts exactly what
            // cleaning would take at this moment.
            var resumo = new ResumoDaLimpeza();
            foreach (var item in LixeiraAntiga(diasDaLixeira))
            {
                resumo.ItensDaLixeira++;
                resumo.NomesDaLixeira.Add(item.Modelo + " (excluído em " + item.ExcluidoEm + " por " + item.ExcluidoPor + ")");
                // Bin bytes come from a recursive listing of each item's folder; unreadable
                // subfolders are left out of the total.
                resumo.BytesDaLixeira += ArquivosSeguros(new DirectoryInfo(item.Pasta), SearchOption.AllDirectories).Sum(f => f.Length);
            }
            foreach (var f in DiagnosticosAntigos(diasDoDiagnostico))
            {
                resumo.ArquivosDeDiagnostico++;
                resumo.BytesDeDiagnostico += f.Length;
            }
            foreach (var f in TemporariosEsquecidos())
            {
                resumo.Temporarios++;
                resumo.BytesTemporarios += f.Length;
            }
            return resumo;
        }

        /// <summary>Apaga de vez os projetos da lixeira excluídos há mais de <paramref name="dias"/> dias.</summary>
        public int LimparLixeira(int dias, List<string> falhas)
        {
            // Deletion of each folder is done by _projetos.ApagarDaLixeira. Failures are added to
            // falhas, which may be null, and are not counted.
            if (_projetos == null) return 0;
            var apagados = 0;
            foreach (var item in LixeiraAntiga(dias))
            {
                try
                {
                    _projetos.ApagarDaLixeira(item.Pasta);
                    apagados++;
                }
                catch (Exception ex) { falhas?.Add(item.Modelo + ": " + ex.Message); }
            }
            return apagados;
        }

        public int LimparDiagnosticos(int dias)
        {
            var apagados = 0;
            foreach (var f in DiagnosticosAntigos(dias))
                if (TentarApagar(f.FullName)) apagados++;
            return apagados;
        }

        public int LimparTemporarios()
        {
            var apagados = 0;
            foreach (var f in TemporariosEsquecidos())
                if (TentarApagar(f.FullName)) apagados++;
            return apagados;
        }

        private List<ItemDaLixeira> LixeiraAntiga(int dias)
        {
            // Example: with dias 30, an item passes only if its deletion date is more than 30 days
            // before now. A negative dias is treated as 0, which selects everything deleted before
            // this moment.
            if (_projetos == null || PastaDeTrabalhoOuNull() == null) return new List<ItemDaLixeira>();
            var limite = DateTime.Now.AddDays(-Math.Max(0, dias));
            try
            {
                // Any failure while listing the bin gives an empty list, so cleaning deletes
                // nothing rather than failing halfway.
                return _projetos.ListarLixeira().Where(i => DataDaExclusao(i) < limite).ToList();
            }
            catch { return new List<ItemDaLixeira>(); }
        }

        /// <summary>Data gravada na exclusão; sem ela, a data da pasta; sem acesso, agora.</summary>
        private static DateTime DataDaExclusao(ItemDaLixeira item)
        {
            DateTime data;
            // The deletion date must match "yyyy-MM-dd HH:mm:ss" exactly. Otherwise the folder's
            // write time is used, and if that fails, the current time, which is never earlier than
            // the limit, so the item is kept.
            if (DateTime.TryParseExact(item.ExcluidoEm ?? "", "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out data))
                return data;
            try { return Directory.GetLastWriteTime(item.Pasta); }
            catch { return DateTime.Now; }
        }

        private static IEnumerable<FileInfo> DiagnosticosAntigos(int dias)
        {
            var pasta = BridaRix.Application.RegistroDeDiagnostico.Pasta;
            // Materialised with ToList, so the selection is fixed when the method returns, even if
            // the folder changes later.
            if (!Directory.Exists(pasta)) return Enumerable.Empty<FileInfo>();
            var limite = DateTime.Now.AddDays(-Math.Max(0, dias));
            return ArquivosSeguros(new DirectoryInfo(pasta), SearchOption.TopDirectoryOnly)
                .Where(f => f.LastWriteTime < limite)
                .ToList();
        }

        /// <summary>Temporários e .parcial com mais de um dia, deixados para trás por gravações interrompidas.</summary>
        private IEnumerable<FileInfo> TemporariosEsquecidos()
        {
            // Covers both settings folders, the working-folder groups and the backups folder.
            // Nulls, missing folders and duplicates (ignoring case) are dropped before scanning.
            var umDiaAtras = DateTime.Now.AddDays(-1);
            var pastas = new List<string>
            {
                PastaDeConfiguracoesDoModelagem, PastaDeConfiguracoesDoMontagens, PastaDeCadastrosOuNull(),
                PastaDeProjetosOuNull(), PastaDaProducaoOuNull()
            };
            try { pastas.Add(ObterPreferencias().PastaDeBackups); }
            catch { }

            var esquecidos = new List<FileInfo>();
            foreach (var pasta in pastas.Where(p => !string.IsNullOrEmpty(p) && Directory.Exists(p))
                         .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (var f in ArquivosSeguros(new DirectoryInfo(pasta), SearchOption.AllDirectories))
                {
                    // Matches GravarEntrada's dot-prefixed .tmp files, any ".parcial", and
                    // ".png.tmp". The one-day age keeps files that a write still in progress may
                    // own.
                    var temporario = (f.Name.StartsWith(".") && f.Name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                                     || f.Name.EndsWith(".parcial", StringComparison.OrdinalIgnoreCase)
                                     || f.Name.EndsWith(".png.tmp", StringComparison.OrdinalIgnoreCase);
                    if (temporario && f.LastWriteTime < umDiaAtras) esquecidos.Add(f);
                }
            }
            return esquecidos;
        }

        #endregion

        #region Arquivos

        /// <summary>
        /// Only top-level ".json" files are settings, and .jsonl files and subfolders are ignored.
        /// Names starting with "." are left out as temporaries.
        /// </summary>
        private static List<FileInfo> ArquivosDeConfiguracao(string pasta)
        {
            if (string.IsNullOrEmpty(pasta) || !Directory.Exists(pasta)) return new List<FileInfo>();
            return ArquivosSeguros(new DirectoryInfo(pasta), SearchOption.TopDirectoryOnly)
                .Where(f => f.Extension.Equals(".json", StringComparison.OrdinalIgnoreCase) && !f.Name.StartsWith("."))
                .ToList();
        }

        private static List<FileInfo> ArquivosDosCadastros(string pasta)
        {
            // Takes every file under the registries folder except lixo. There is no null or
            // existence check here, so callers check first.
            return ArquivosSeguros(new DirectoryInfo(pasta), SearchOption.AllDirectories)
                .Where(f => !EhLixo(f))
                .ToList();
        }

        /// <summary>Pastas de projeto (sem as que começam com "_" ou "."), em ordem de nome.</summary>
        private static IEnumerable<DirectoryInfo> PastasDeProjetos(string pastaDeProjetos)
        {
            // Skips names starting with "_" (such as _Lixeira) or ".". The query is lazy, so the
            // folders are listed when the result is enumerated.
            return SubpastasSeguras(new DirectoryInfo(pastaDeProjetos))
                .Where(d => !d.Name.StartsWith("_") && !d.Name.StartsWith("."))
                .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>Arquivos de um projeto; com <paramref name="soDados"/>, só .json/.jsonl fora de _Versoes.</summary>
        private static IEnumerable<FileInfo> ArquivosDoProjeto(DirectoryInfo projeto, bool soDados)
        {
            // The separators on both sides make only a folder named exactly "_Versoes" match:
            // "\_Versoes\" is found in "P\_Versoes\v1.json" but not in "P\_Versoes2\v.json".
            var versoes = Separador + "_Versoes" + Separador;
            foreach (var f in ArquivosSeguros(projeto, SearchOption.AllDirectories))
            {
                if (EhLixo(f)) continue;
                // In data-only mode a file must be .json or .jsonl and must also sit outside
                // _Versoes.
                if (soDados && (!EhDado(f) || f.FullName.IndexOf(versoes, StringComparison.OrdinalIgnoreCase) >= 0))
                    continue;
                yield return f;
            }
        }

        private static bool EhDado(FileInfo f)
        {
            return ExtensoesDeDados.Contains(f.Extension);
        }

        private static bool EhLixo(FileInfo f)
        {
            // Matches in-use markers (".emuso"), temporary and partial files, and names starting
            // with "~$". These are never backed up; the wipe deletes them without copying.
            return f.Name.EndsWith(".emuso", StringComparison.OrdinalIgnoreCase)
                   || f.Name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
                   || f.Name.EndsWith(".parcial", StringComparison.OrdinalIgnoreCase)
                   || f.Name.StartsWith("~$");
        }

        /// <summary>Lista arquivos pulando as pastas sem acesso, em vez de falhar a listagem inteira.</summary>
        private static IEnumerable<FileInfo> ArquivosSeguros(DirectoryInfo pasta, SearchOption opcao)
        {
            // Uses an explicit stack instead of recursion, and yields lazily while the caller
            // enumerates. A folder whose files cannot be listed is skipped with its whole subtree,
            // because its subfolders are pushed only after its files were read.
            var pendentes = new Stack<DirectoryInfo>();
            pendentes.Push(pasta);
            while (pendentes.Count > 0)
            {
                var atual = pendentes.Pop();
                FileInfo[] arquivos;
                try { arquivos = atual.GetFiles(); }
                catch { continue; }

                foreach (var f in arquivos) yield return f;

                if (opcao == SearchOption.AllDirectories)
                    foreach (var sub in SubpastasSeguras(atual)) pendentes.Push(sub);
            }
        }

        private static IEnumerable<DirectoryInfo> SubpastasSeguras(DirectoryInfo pasta)
        {
            // Any exception gives an empty array, so an unreadable folder looks empty instead of
            // stopping the listing.
            try { return pasta.GetDirectories(); }
            catch { return new DirectoryInfo[0]; }
        }

        /// <summary>Caminho relativo à pasta, com "/" como no zip.</summary>
        private static string Relativo(string pastaBase, string caminho)
        {
            // Assumes caminho lies under pastaBase. Example: base "W:\_IS" and file
            // "W:\_IS\sub\m.json" give "sub/m.json".
            var baseComBarra = Path.GetFullPath(pastaBase).TrimEnd(Separador) + Separador;
            return Path.GetFullPath(caminho).Substring(baseComBarra.Length).Replace(Separador, '/');
        }

        private static string Porcento(long feito, long total)
        {
            // Example: 250 of 1000 gives "25%". A zero total gives "100%" instead of dividing by
            // zero.
            return total > 0 ? (100d * feito / total).ToString("0", PtBr) + "%" : "100%";
        }

        private static void EscreverTexto(ZipArchive zip, string nome, string texto)
        {
            // Text entries are written as UTF-8 without a byte-order mark, and LerBackup reads
            // them back as UTF-8.
            var entrada = zip.CreateEntry(nome, CompressionLevel.Optimal);
            using (var escritor = new StreamWriter(entrada.Open(), new UTF8Encoding(false)))
                escritor.Write(texto);
        }

        private static ZipArchive ZipFile(string arquivo)
        {
            // Others may still read the file meanwhile. On success the archive owns the stream
            // (leaveOpen false), so disposing it closes the file; if the constructor throws, the
            // stream is closed here.
            var fluxo = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                return new ZipArchive(fluxo, ZipArchiveMode.Read, false, Encoding.UTF8);
            }
            catch
            {
                fluxo.Dispose();
                throw;
            }
        }

        private static bool TentarApagar(string arquivo)
        {
            try
            {
                // A missing file counts as success. Any failure returns false instead of throwing.
                if (File.Exists(arquivo)) File.Delete(arquivo);
                return true;
            }
            catch { return false; }
        }

        #endregion

        #region Zerar

        /// <summary>Só conta o que será apagado (e aponta os bloqueios), para mostrar antes do "tem certeza?".</summary>
        public PrevisaoDeZerar PreverZerar(OpcoesParaZerar opcoes, CancellationToken cancelamento = default(CancellationToken))
        {
            // Runs the same planning as Zerar, with no log file to keep, and returns only the
            // preview; the list of items is discarded.
            return Planejar(opcoes, null, cancelamento).Previsao;
        }

        private PlanoDeZerar Planejar(OpcoesParaZerar opcoes, string arquivoQueFica, CancellationToken cancelamento)
        {
            if (opcoes == null) throw new ArgumentNullException("opcoes");
            var plano = new PlanoDeZerar();
            var previsao = plano.Previsao;
            // The backups folder is read first, because it is protected and is also the disk
            // checked for free space.
            previsao.PastaDeBackups = ObterPreferencias().PastaDeBackups;

            if (!opcoes.Algum)
            {
                // With no group chosen, the only blocker is returned at once and nothing is
                // listed.
                previsao.Bloqueios.Add("Marque pelo menos um grupo para apagar.");
                return plano;
            }

            plano.PastaDeTrabalho = PastaDeTrabalhoOuNull();
            var cadastros = PastaDeCadastrosOuNull();
            var projetos = PastaDeProjetosOuNull();
            var lixeira = projetos == null ? null : Path.Combine(projetos, "_Lixeira");
            var producao = PastaDaProducaoOuNull();

            // A blocker does not stop planning here, so several problems can be reported together
            // before the early return below.
            if (opcoes.UsaPastaDeTrabalho && plano.PastaDeTrabalho == null)
                previsao.Bloqueios.Add("A pasta de trabalho não está configurada ou não está acessível neste PC" +
                                       " - desmarque cadastros, projetos, lixeira e produção, ou configure a pasta em Configurar Projetos.");

            var pastaModelagem = PastaDeConfiguracoesDoModelagem;
            var pastaMontagens = PastaDeConfiguracoesDoMontagens;

            // Tudo que fica de fora do zerar é resolvido aqui, antes de montar os alvos, para que nenhum
            // alvo sobreposto leve o que devia ficar.
            Proteger(plano, previsao.PastaDeBackups);
            // A licença é compartilhada por todos os add-ins: nunca é apagada.
            Proteger(plano, PastaDaLicenca);
            // Each unchecked group becomes a protected prefix. A checked target that contains it
            // then skips those files, and RemoverSeVazia keeps the folders that lead to it.
            if (!opcoes.Cadastros) Proteger(plano, cadastros);
            // The entries of the projects folder are protected one by one, except _Lixeira.
            // Protecting the projects folder itself would also protect the bin inside it and make
            // wiping only the bin impossible.
            if (!opcoes.Projetos) foreach (var p in PastasDeProjetosQueFicam(projetos)) Proteger(plano, p);
            if (!opcoes.Lixeira) Proteger(plano, lixeira);
            if (!opcoes.Producao) Proteger(plano, producao);
            if (!opcoes.ConfiguracoesModelagem) Proteger(plano, pastaModelagem);
            if (!opcoes.ConfiguracoesMontagens) Proteger(plano, pastaMontagens);
            if (!opcoes.Diagnostico) Proteger(plano, BridaRix.Application.RegistroDeDiagnostico.Pasta);

            // The migration marker and the preferences file always stay, and the working-folder
            // path file stays when requested.
            if (opcoes.ConfiguracoesModelagem)
            {
                var pasta = NovaPasta(plano, "Configurações do BridaRix (este PC)", pastaModelagem, RaizModelagem);
                pasta.Preservar.Add(Path.Combine(pastaModelagem, "_migracao.txt"));   // marca de versões antigas
                pasta.Preservar.Add(Path.Combine(pastaModelagem, NomeDasPreferencias));
                if (opcoes.ManterCaminhoDaPastaDeTrabalho)
                    pasta.Preservar.Add(Path.Combine(pastaModelagem, ArquivoDoCaminhoLocal));
            }
            if (opcoes.ConfiguracoesMontagens && pastaMontagens != null)
            {
                var pasta = NovaPasta(plano, "Configurações do IS Montagens (este PC)", pastaMontagens, RaizMontagens);
                pasta.Preservar.Add(Path.Combine(pastaMontagens, "_migracao.txt"));
            }
            if (opcoes.ConfiguracoesOutrosAddins)
            {
                // Configurações dos outros add-ins da suíte (fora Modelagem e Montagens, que são os de cima).
                foreach (var pasta in PastasDosOutrosAddins())
                {
                    var unidade = NovaPasta(plano, "Configurações do add-in " + pasta.Name + " (este PC)",
                        pasta.FullName, RaizOutrosAddins + pasta.Name + "/");
                    unidade.Preservar.Add(Path.Combine(pasta.FullName, "_migracao.txt"));
                }
            }
            if (opcoes.Producao && producao != null)
            {
                // A production folder at or above the working folder would take the whole working
                // folder with it, so it blocks the wipe instead of becoming a target.
                var bloqueio = BloqueioDaProducao(producao, plano.PastaDeTrabalho);
                if (bloqueio != null) previsao.Bloqueios.Add(bloqueio);
                else NovaPasta(plano, "Produção (mapas, encaixes, cortes, relatórios)", producao, RaizProducao, compartilhado: true);

                // Pastas de corte configuradas fora da Produção não são apagadas; aqui só se avisa.
                foreach (var corte in PastasDeCorteForaDaProducao(producao))
                    previsao.Avisos.Add($"A pasta de cortes \"{corte}\" fica fora da pasta Produção e NÃO será apagada.");
            }
            // The bin's zip root equals RaizProjetos plus "_Lixeira/", so its entries land under
            // the projects root with "_Lixeira" as the first segment.
            if (opcoes.Lixeira && lixeira != null)
                NovaPasta(plano, "Lixeira de projetos", lixeira, "trabalho/Projetos/_Lixeira/", compartilhado: true);
            // When both the bin and projects are checked, the bin is listed first. The duplicate
            // check below then keeps one entry per file, and both targets produce the same zip
            // name for it.
            if (opcoes.Projetos && projetos != null)
                NovaPasta(plano, "Projetos (pastas inteiras)", projetos, RaizProjetos, compartilhado: true);
            if (opcoes.Cadastros && cadastros != null)
                NovaPasta(plano, "Cadastros compartilhados (_IS)", cadastros, RaizCadastros, compartilhado: true);
            // The log file of the running wipe stays, so the log can record every step through to
            // the end.
            if (opcoes.Diagnostico)
            {
                var pasta = NovaPasta(plano, "Registros de diagnóstico (este PC)",
                    BridaRix.Application.RegistroDeDiagnostico.Pasta, RaizDiagnostico);
                // O registro desta própria operação fica, para o "deu certo" incluir todos os passos.
                if (!string.IsNullOrEmpty(arquivoQueFica)) pasta.Preservar.Add(arquivoQueFica);
            }

            // Any target that is a drive root, a system folder or above one blocks the whole wipe,
            // and the early return skips listing entirely.
            foreach (var pasta in plano.Pastas)
                if (EhPastaPerigosa(pasta.Alvo.Pasta))
                    previsao.Bloqueios.Add($"\"{pasta.Alvo.Nome}\" aponta para uma pasta do sistema ({pasta.Alvo.Pasta})" +
                                           " - por segurança nada será apagado. Confira a configuração.");
            if (previsao.Bloqueios.Count > 0) return plano;

            // O zip não aceita entradas repetidas e sobreposições viram dado duplicado:
            // cada arquivo existente entra uma única vez.
            var jaContados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var emUso = new List<string>();
            foreach (var pasta in plano.Pastas)
            {
                cancelamento.ThrowIfCancellationRequested();
                // A missing target folder adds nothing and keeps zero counts in the preview.
                if (!Directory.Exists(pasta.Alvo.Pasta)) continue;
                foreach (var f in ArquivosSeguros(new DirectoryInfo(pasta.Alvo.Pasta), SearchOption.AllDirectories))
                {
                    // The order is preserved files first, then protected prefixes, then
                    // duplicates. A file rejected by an earlier test is never recorded as counted.
                    if (pasta.Preservar.Contains(f.FullName)) continue;
                    if (Protegido(plano, f.FullName)) continue;
                    if (!jaContados.Add(f.FullName)) continue;

                    // Lixo files are deleted but not backed up, so their NomeNoZip is null. In-use
                    // markers are also collected for the warning below.
                    var lixoPronto = EhLixo(f);
                    if (f.Name.EndsWith(".emuso", StringComparison.OrdinalIgnoreCase)) emUso.Add(f.FullName);
                    plano.Itens.Add(new ItemParaZerar
                    {
                        Arquivo = f,
                        NomeNoZip = lixoPronto ? null : pasta.RaizNoZip + Relativo(pasta.Alvo.Pasta, f.FullName),
                    });
                    pasta.Alvo.Arquivos++;
                    pasta.Alvo.Bytes += f.Length;
                }
            }
            previsao.Alvos = plano.Pastas.Select(p => p.Alvo).ToList();

            // Up to five names are shown, followed by "; ..." when there are more.
            if (emUso.Count > 0)
                previsao.Avisos.Add($"{emUso.Count} arquivo(s) estão marcados como abertos (.emuso)" +
                                    $" - peça para todos fecharem os projetos antes: " +
                                    string.Join("; ", emUso.Take(5).Select(Path.GetFileNameWithoutExtension)) +
                                    (emUso.Count > 5 ? "; ..." : ""));
            if (opcoes.UsaPastaDeTrabalho)
                previsao.Avisos.Add("Cadastros, projetos, lixeira e produção ficam na pasta de trabalho:" +
                                    " serão apagados para TODOS os PCs que a usam.");
            if (opcoes.Cadastros && (!opcoes.ConfiguracoesModelagem || opcoes.ManterCaminhoDaPastaDeTrabalho))
                previsao.Avisos.Add("Sem os cadastros (_IS), a pasta de trabalho precisa ser inicializada de novo em Configurar Projetos.");

            // Only files that go into the zip count toward the space needed, since lixo is deleted
            // without being copied.
            var faltaEspaco = FaltaDeEspaco(previsao.PastaDeBackups, plano.Itens.Where(i => i.NomeNoZip != null).Sum(i => i.Arquivo.Length));
            if (faltaEspaco != null) previsao.Bloqueios.Add(faltaEspaco);

            return plano;
        }

        /// <summary>
        /// Apaga. Antes de apagar nada, grava o backup automático <see cref="TipoAntesDeZerar"/> com
        /// <b>tudo</b> o que vai sumir - e, se ele não puder ser gravado ou deixar arquivos de fora,
        /// aborta sem apagar. Arquivos que apareceram depois da previsão entram só no balanço.
        /// </summary>
        public ResultadoDeZerar Zerar(OpcoesParaZerar opcoes, IProgress<string> progresso, CancellationToken cancelamento)
        {
            // NadaApagado stays true on every early return and turns false only just before the
            // first deletion.
            var resultado = new ResultadoDeZerar { NadaApagado = true };

            // The log covers the whole wipe, and its file is handed to Planejar so a diagnostics
            // wipe does not delete it. Exceptions are logged and rethrown; the closing summary is
            // written only when ExecutarZerar returns normally.
            using (var registro = BridaRix.Application.RegistroDeDiagnostico.Iniciar("ZerarSistema", DescreverOpcoes(opcoes)))
            {
                try { ExecutarZerar(opcoes, progresso, cancelamento, registro, resultado); }
                catch (Exception ex)
                {
                    registro.Erro("Zerar sistema", ex);
                    throw;
                }
                registro.Linha($"Fim: {resultado.Apagados} apagado(s), {resultado.Falhas.Count} falha(s), " +
                               $"{resultado.CriadosDurante} criado(s) durante; " +
                               $"nada apagado = {resultado.NadaApagado} ({resultado.MotivoDeNaoApagar ?? "-"}); " +
                               $"backup = {resultado.Backup ?? "-"}");
                foreach (var falha in resultado.Falhas) registro.Linha("  falha: " + falha);
            }
            return resultado;
        }

        private void ExecutarZerar(OpcoesParaZerar opcoes, IProgress<string> progresso, CancellationToken cancelamento,
            BridaRix.Application.RegistroDeDiagnostico registro, ResultadoDeZerar resultado)
        {
            if (progresso != null) progresso.Report("Listando o que será apagado...");
            // Read before anything is deleted. Its PastaDeBackups is reused when preferences are
            // reset at the end.
            var preferencias = ObterPreferencias();

            // The plan is rebuilt here rather than reused from PreverZerar, so it reflects the
            // disk as it is now.
            var plano = Planejar(opcoes, registro.Arquivo, cancelamento);
            foreach (var p in plano.Previsao.Alvos)
                registro.Linha($"Alvo: {p.Nome} - {p.Pasta} - {p.Arquivos} arquivo(s), {LocalDeDados.Tamanho(p.Bytes)}");

            // With blockers nothing is written, not even the backup, and the reason goes back to
            // the caller.
            if (plano.Previsao.Bloqueios.Count > 0)
            {
                resultado.MotivoDeNaoApagar = string.Join("\n", plano.Previsao.Bloqueios);
                return;
            }
            if (plano.Itens.Count == 0)
            {
                resultado.MotivoDeNaoApagar = "Não há nada para apagar - o sistema já está zerado.";
                return;
            }

            // 1) segurança primeiro: tudo o que vai ser apagado entra no zip
            var paraOBackup = plano.Itens.Where(i => i.NomeNoZip != null)
                .Select(i => new KeyValuePair<FileInfo, string>(i.Arquivo, i.NomeNoZip)).ToList();
            var caminhoDoBackup = CaminhoLivre(Path.Combine(preferencias.PastaDeBackups, NomeSugerido(TipoAntesDeZerar)));
            // The project list comes from the zip names. Example: "trabalho/Projetos/Mesa/a.json"
            // and "trabalho/Projetos/mesa/b.json" give one name, because Distinct ignores case.
            var manifesto = new ManifestoDoBackup
            {
                Tipo = TipoAntesDeZerar,
                CriadoEm = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                Usuario = Environment.UserName,
                Computador = Environment.MachineName,
                VersaoDoAddin = Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
                PastaDeTrabalho = plano.PastaDeTrabalho,
                Configuracoes = paraOBackup.Any(i => i.Value.StartsWith(RaizConfiguracoes, StringComparison.OrdinalIgnoreCase)),
                Cadastros = paraOBackup.Any(i => i.Value.StartsWith(RaizCadastros, StringComparison.OrdinalIgnoreCase)),
                ProjetosCompletos = paraOBackup.Any(i => i.Value.StartsWith(RaizProjetos, StringComparison.OrdinalIgnoreCase)),
                ProducaoCompleta = paraOBackup.Any(i => i.Value.StartsWith(RaizProducao, StringComparison.OrdinalIgnoreCase)),
                Projetos = paraOBackup
                    .Where(i => i.Value.StartsWith(RaizProjetos, StringComparison.OrdinalIgnoreCase))
                    .Select(i => i.Value.Substring(RaizProjetos.Length))
                    .Where(r => r.IndexOf('/') > 0).Select(r => r.Substring(0, r.IndexOf('/')))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList(),
            };

            registro.Secao("Backup");
            // Este backup não vira o "último backup" lembrado aqui; isso é feito no fim, se for o caso.
            var backup = GravarBackup(paraOBackup, manifesto, caminhoDoBackup, progresso, cancelamento, lembrarComoUltimoBackup: false);
            // GravarBackup has already removed the partial file, and nothing on disk has changed.
            if (backup.Cancelado)
            {
                resultado.MotivoDeNaoApagar = "Cancelado durante o backup.";
                return;
            }
            resultado.Backup = backup.Arquivo;
            resultado.BytesDoBackup = backup.BytesDoZip;
            registro.Linha($"Backup gravado: {backup.Arquivo} - {backup.Arquivos} arquivo(s), zip {LocalDeDados.Tamanho(backup.BytesDoZip)}");

            // Any file left out of the backup aborts the wipe. The backup zip stays where it is,
            // and up to eight skipped files are quoted in the reason.
            if (backup.Ignorados.Count > 0)
            {
                foreach (var i in backup.Ignorados) registro.Linha("  fora do backup: " + i);
                resultado.MotivoDeNaoApagar =
                    $"{backup.Ignorados.Count} arquivo(s) estavam em uso e não entraram no backup, então nada foi apagado. " +
                    "Feche os projetos (em todos os PCs) e tente de novo.\n\n" +
                    string.Join("\n", backup.Ignorados.Take(8)) + (backup.Ignorados.Count > 8 ? "\n..." : "");
                return;
            }

            // 2) backup garantido: agora sim apaga
            registro.Secao("Apagando");
            // From here on cancellation is not checked, and each file is deleted or recorded as a
            // failure.
            resultado.NadaApagado = false;
            for (var i = 0; i < plano.Itens.Count; i++)
            {
                var arquivo = plano.Itens[i].Arquivo;
                // Progress is reported every 25 files: before the 1st, the 26th, the 51st and so
                // on.
                if (i % 25 == 0 && progresso != null)
                    progresso.Report($"Apagando {i + 1:N0} de {plano.Itens.Count:N0} (não dá mais para cancelar)...");
                try
                {
                    if (!File.Exists(arquivo.FullName)) continue; // já sumiu sozinho
                    // Attributes are reset first, because File.Delete fails on read-only files.
                    File.SetAttributes(arquivo.FullName, FileAttributes.Normal);
                    File.Delete(arquivo.FullName);
                    resultado.Apagados++;
                    // The bytes come from the listing, not from a fresh check of the file.
                    resultado.BytesApagados += arquivo.Length;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                { resultado.Falhas.Add(arquivo.FullName + " - " + ex.Message); }
            }

            // Pastas vazias: remove as subpastas que ficaram vazias; a pasta do alvo só se ele pedir (RemoverPasta).
            if (progresso != null) progresso.Report("Removendo as pastas vazias...");
            foreach (var pasta in plano.Pastas)
            {
                // Sorting by descending path length tries children before their parents, since a
                // longer path cannot be an ancestor of a shorter one.
                if (!Directory.Exists(pasta.Alvo.Pasta)) continue;
                var subpastas = new List<DirectoryInfo>();
                ColetarSubpastas(new DirectoryInfo(pasta.Alvo.Pasta), subpastas, registro);
                foreach (var sub in subpastas.OrderByDescending(d => d.FullName.Length))
                    RemoverSeVazia(plano, sub.FullName, resultado, registro);
                if (pasta.RemoverPasta)
                    RemoverSeVazia(plano, pasta.Alvo.Pasta, resultado, registro);
            }

            // 3) balanço: o que apareceu depois da previsão (outro PC gravando na mesma unidade) não é
            //    zerado, mas fica registrado para ninguém achar que sumiu sem aviso.
            var apagaveis = new HashSet<string>(plano.Itens.Select(i => i.Arquivo.FullName), StringComparer.OrdinalIgnoreCase);
            foreach (var pasta in plano.Pastas.Where(p => Directory.Exists(p.Alvo.Pasta)))
                resultado.CriadosDurante += ArquivosSeguros(new DirectoryInfo(pasta.Alvo.Pasta), SearchOption.AllDirectories)
                    .Count(f => !apagaveis.Contains(f.FullName) && !pasta.Preservar.Contains(f.FullName) && !Protegido(plano, f.FullName));

            // 4) as preferências voltam ao padrão, mantendo a pasta dos backups e apontando o backup de segurança
            if (opcoes.ConfiguracoesModelagem)
            {
                try
                {
                    SalvarPreferencias(new PreferenciasDeDados
                    {
                        PastaDeBackups = preferencias.PastaDeBackups,
                        UltimoBackupEm = manifesto.CriadoEm,
                        UltimoBackupArquivo = resultado.Backup,
                    });
                }
                catch (Exception ex) { registro.Erro("Regravar gerencia_dados.json", ex); resultado.Falhas.Add("gerencia_dados.json - " + ex.Message); }
            }
        }

        // Pasta do catálogo de licenças, comum a todos os usuários da máquina.
        private static string PastaDaLicenca
        {
            // Protected in every plan, whatever groups are selected.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IS Studio"); }
        }

        // Uma pasta que entra no zerar. O destino no zip de cada arquivo é a RaizNoZip mais a
        // posição dele dentro da pasta (`Relativo`).
        private sealed class PastaParaZerar
        {
            /// <summary>
            /// The target shown in the preview; its Arquivos and Bytes are accumulated during
            /// planning.
            /// </summary>
            public AlvoDeZerar Alvo;
            public string RaizNoZip;
            /// <summary>
            /// When true, the target folder itself is removed once empty. With the default false,
            /// only its subfolders are removed.
            /// </summary>
            public bool RemoverPasta;
            /// <summary>
            /// Exact full paths that stay on disk, compared ignoring case against each listed
            /// file's FullName.
            /// </summary>
            public HashSet<string> Preservar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        // NomeNoZip é o destino no zip ou null quando o arquivo fica de fora do backup
        // (arquivo de trabalho temporário ou marca de uso)
        private sealed class ItemParaZerar
        {
            public FileInfo Arquivo;
            public string NomeNoZip;
        }

        private sealed class PlanoDeZerar
        {
            /// <summary>
            /// Captured once during planning; it is written to the wipe backup's manifest and used
            /// for the production check.
            /// </summary>
            public string PastaDeTrabalho;
            public PrevisaoDeZerar Previsao = new PrevisaoDeZerar();
            public List<PastaParaZerar> Pastas = new List<PastaParaZerar>();
            public List<ItemParaZerar> Itens = new List<ItemParaZerar>();
            /// <summary>
            /// Each entry is a full path ending with the separator, as built by ComBarra.
            /// </summary>
            public List<string> Protegidas = new List<string>();
        }

        private static PastaParaZerar NovaPasta(PlanoDeZerar plano, string nome, string caminho, string raizNoZip,
            bool removerPasta = false, bool compartilhado = false)
        {
            // The path is made absolute, so every later prefix comparison works on full paths.
            var pasta = new PastaParaZerar
            {
                Alvo = new AlvoDeZerar { Nome = nome, Pasta = Path.GetFullPath(caminho), Compartilhado = compartilhado },
                RaizNoZip = raizNoZip,
                RemoverPasta = removerPasta,
            };
            plano.Pastas.Add(pasta);
            return pasta;
        }

        /// <summary>Guarda uma pasta (com tudo dentro) que o "Zerar" nunca pode levar.</summary>
        private static void Proteger(PlanoDeZerar plano, string pasta)
        {
            // Blank paths are ignored, so callers can pass unresolved folders without checking
            // them.
            if (string.IsNullOrWhiteSpace(pasta)) return;
            plano.Protegidas.Add(ComBarra(pasta));
        }

        /// <summary>O arquivo (ou pasta) está dentro de alguma pasta protegida?</summary>
        private static bool Protegido(PlanoDeZerar plano, string caminho)
        {
            // Example: with "C:\B\" protected, "C:\B\x.json" and "C:\B" itself match, while
            // "C:\B-x\f" does not.
            var completo = Path.GetFullPath(caminho);
            // Sem a barra final, "C:\\Foo" bateria em "C:\\Foo-Backup" também.
            return plano.Protegidas.Any(p =>
                completo.StartsWith(p, StringComparison.OrdinalIgnoreCase) ||
                ComBarra(completo).Equals(p, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A pasta contém alguma pasta protegida? Se sim, não pode ser removida.</summary>
        private static bool TemProtegidaDentro(PlanoDeZerar plano, string pasta)
        {
            // Example: with "C:\W\Projetos\Mesa\" protected, the folder "C:\W\Projetos" is kept
            // even when empty of files, since removing it would remove the protected folder too.
            var baseComBarra = ComBarra(pasta);
            return plano.Protegidas.Any(p => p.StartsWith(baseComBarra, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Caminho absoluto com a barra final, para comparação por prefixo sem falso positivo.</summary>
        private static string ComBarra(string pasta)
        {
            // Example: both "C:\X" and "C:\X\" give "C:\X\".
            return Path.GetFullPath(pasta).TrimEnd(Separador) + Separador;
        }

        /// <summary>A pasta é a própria ou está acima do caminho?</summary>
        private static bool EhAncestralOuIgual(string talvezPai, string caminho)
        {
            // Example: ("C:\Users", "C:\Users\ana\Desktop") is true, and so is a folder compared
            // with itself; ("C:\Users\ana\Desktop", "C:\Users") is false.
            return ComBarra(caminho).StartsWith(ComBarra(talvezPai), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Raiz de disco, pasta de perfil de usuário inteira ou pasta de sistema: nunca pode virar alvo
        /// de remoção, nem se a configuração estiver errada. Barra final em tudo, pelo mesmo motivo do
        /// restante desta classe.
        /// </summary>
        private static bool EhPastaPerigosa(string pasta)
        {
            var completo = Path.GetFullPath(pasta);
            var raiz = Path.GetPathRoot(completo);
            // A path with no root, or equal to its own root such as "D:\", is always dangerous.
            if (string.IsNullOrEmpty(raiz) || ComBarra(completo).Equals(ComBarra(raiz), StringComparison.OrdinalIgnoreCase)) return true;

            var especiais = new[]
            {
                Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.Personal, Environment.SpecialFolder.Desktop,
                Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData
            };
            // A target is dangerous when it equals or contains any of these special folders. A
            // subfolder of Documents is allowed, while the user profile, which contains Documents,
            // is blocked.
            return especiais.Select(Environment.GetFolderPath).Where(s => !string.IsNullOrEmpty(s))
                .Any(s => EhAncestralOuIgual(completo, s));
        }

        private static string BloqueioDaProducao(string producao, string pastaDeTrabalho)
        {
            // Example: with working folder "W:\Trabalho", production at "W:\Trabalho" or "W:\" is
            // blocked, while "W:\Trabalho\Producao" is allowed.
            if (pastaDeTrabalho != null && EhAncestralOuIgual(producao, pastaDeTrabalho))
                return $"A pasta da Produção está configurada como a própria pasta de trabalho (ou acima dela): {producao}." +
                       " Por segurança ela não será apagada - desmarque \"Produção\" ou ajuste a configuração da Produção.";
            return null;
        }

        /// <summary>Pastas de corte fora de <paramref name="producao"/>.</summary>
        private List<string> PastasDeCorteForaDaProducao(string producao)
        {
            // Example: production "W:\Producao" with cut folders "W:\Producao\Laser\" and
            // "E:\Mesa\" returns only "E:\Mesa", with the trailing separator removed for display.
            var raiz = ComBarra(producao);
            return PastasDeCorteDaProducao().Where(c => !c.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
                .Select(c => c.TrimEnd(Separador)).ToList();
        }

        /// <summary>
        /// O que continua na pasta de projetos quando só a lixeira é zerada: tudo menos a lixeira.
        /// Sem a pasta de projetos, a própria pasta (se houver).
        /// </summary>
        private static IEnumerable<string> PastasDeProjetosQueFicam(string projetos)
        {
            // With no projects folder on disk, the path itself is protected if there is one;
            // otherwise the result is empty.
            if (string.IsNullOrEmpty(projetos) || !Directory.Exists(projetos)) return new[] { projetos }.Where(p => p != null);
            var ficam = SubpastasSeguras(new DirectoryInfo(projetos)).Where(d => !d.Name.Equals("_Lixeira", StringComparison.OrdinalIgnoreCase)).Select(d => d.FullName).ToList();
            // Files get a trailing separator, so that Protegido's check of ComBarra(path) against
            // the entry matches the file itself.
            ficam.AddRange(ArquivosSeguros(new DirectoryInfo(projetos), SearchOption.TopDirectoryOnly).Select(f => f.FullName + Separador));
            return ficam;
        }

        /// <summary>
        /// Pastas dos outros add-ins da suíte (tudo na pasta de dados da suíte menos Modelagem e Montagens).
        /// Só pasta: arquivo solto na raiz, se aparecer, não é configuração de ninguém.
        /// </summary>
        private static List<DirectoryInfo> PastasDosOutrosAddins()
        {
            // Subfolders of TelveLin.PastaDeDadosDoAddon.Raiz are taken except "Modelagem" and
            // "Montagens", which already have their own targets; names are compared ignoring case.
            var raiz = TelveLin.PastaDeDadosDoAddon.Raiz;
            if (!Directory.Exists(raiz)) return new List<DirectoryInfo>();
            var conhecidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Modelagem",
                "Montagens",
            };
            return SubpastasSeguras(new DirectoryInfo(raiz))
                .Where(d => !conhecidas.Contains(d.Name))
                .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        private static string FaltaDeEspaco(string pastaDeBackups, long bytes)
        {
            DriveInfo unidade;
            try
            {
                var raiz = Path.GetPathRoot(Path.GetFullPath(pastaDeBackups));
                // A UNC root starts with two backslashes, and DriveInfo cannot report its free
                // space, so the check is skipped.
                if (string.IsNullOrEmpty(raiz) || raiz.StartsWith(@"\\")) return null; // rede: não dá para medir o espaço livre
                unidade = new DriveInfo(raiz);
                if (!unidade.IsReady) return $"O disco da pasta dos backups ({raiz}) não está pronto.";
            }
            catch (Exception ex) when (ex is ArgumentException || ex is IOException)
            {
                // The check is skipped rather than blocking the wipe, and the reason goes to a
                // separate diagnostic log.
                RegistrarAviso("Espaço livre não verificado: " + ex.Message);
                return null;
            }

            // Tamanho dos arquivos + margem. O backup é obrigatório, e sem espaço ele aborta depois de listar tudo:
            // melhor dizer antes e com o caminho para trocar a pasta.
            var necessario = bytes + (50L << 20);
            // The margin is 50 MB (50 << 20 bytes). Example: 200 MB to back up needs about 250 MB
            // free on that drive.
            if (unidade.AvailableFreeSpace < necessario)
                return $"Pouco espaço para o backup obrigatório em {unidade.Name}: precisa de cerca de" +
                       $" {LocalDeDados.Tamanho(necessario)}, livre {LocalDeDados.Tamanho(unidade.AvailableFreeSpace)}." +
                       " Escolha outra pasta para os backups (aba Fazer backup).";
            return null;
        }

        /// <summary>Grava um aviso num registro de diagnóstico à parte.</summary>
        private static void RegistrarAviso(string texto)
        {
            // Opens a log of its own, apart from the wipe's log, because FaltaDeEspaco is static
            // and has no access to it.
            using (var registro = BridaRix.Application.RegistroDeDiagnostico.Iniciar("ZerarSistema-Aviso", texto))
                registro.Linha(texto);
        }

        private static void ColetarSubpastas(DirectoryInfo pasta, List<DirectoryInfo> saida, BridaRix.Application.RegistroDeDiagnostico registro)
        {
            DirectoryInfo[] filhas;
            // Recurses depth-first. A folder whose subfolders cannot be listed is logged, and its
            // subtree is left out of removal.
            try { filhas = pasta.GetDirectories(); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            { registro.Linha($"Sem acesso a {pasta.FullName}: {ex.Message}"); return; }
            foreach (var f in filhas)
            {
                saida.Add(f);
                ColetarSubpastas(f, saida, registro);
            }
        }

        private static void RemoverSeVazia(PlanoDeZerar plano, string pasta, ResultadoDeZerar resultado, BridaRix.Application.RegistroDeDiagnostico registro)
        {
            // Folders that are protected, or that contain a protected folder, are never removed.
            if (Protegido(plano, pasta) || TemProtegidaDentro(plano, pasta)) return;
            try
            {
                // Only empty folders are removed: the delete is not recursive, and clearing the
                // attributes first lets read-only folders go.
                if (!Directory.Exists(pasta) || Directory.EnumerateFileSystemEntries(pasta).Any()) return;
                new DirectoryInfo(pasta).Attributes = FileAttributes.Normal;
                Directory.Delete(pasta, false);
                resultado.PastasRemovidas++;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            { registro.Linha($"Pasta não removida: {pasta} - {ex.Message}"); }
        }

        private static string DescreverOpcoes(OpcoesParaZerar o)
        {
            // Null gives "-". With no option set, the result is an empty string.
            if (o == null) return "-";
            var quais = new List<string>();
            if (o.ConfiguracoesModelagem) quais.Add("config Modelagem" + (o.ManterCaminhoDaPastaDeTrabalho ? " (mantendo o caminho)" : ""));
            if (o.ConfiguracoesMontagens) quais.Add("config Montagens");
            if (o.ConfiguracoesOutrosAddins) quais.Add("config outros add-ins");
            if (o.Cadastros) quais.Add("cadastros");
            if (o.Projetos) quais.Add("projetos");
            if (o.Lixeira) quais.Add("lixeira");
            if (o.Producao) quais.Add("produção");
            if (o.Diagnostico) quais.Add("diagnóstico");
            return string.Join(", ", quais);
        }

        #endregion
    }
}
