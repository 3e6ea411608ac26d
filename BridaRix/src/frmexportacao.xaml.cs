/*
 * Drives a WPF window that exports shapes through a chosen export filter and a file-grouping mode,
 * and saves its own settings as the user works. The filter catalogue, the active filter, the
 * grouping mode and the last folder all live in one shared _config object, which _filtros loads
 * and saves. The preview comes from _exportacao.GerarPrevia and is then renamed for the chosen
 * mode. Every filter or mode change rebuilds the preview, the summary line and the button states.
 * Export asks for a destination in one of three ways: the project's cuts folder, a single file, or
 * a folder. It then calls _exportacao.Exportar, remembers the folder, logs the export in the
 * project history and shows a report.
 */
using Microsoft.Win32;
using TelveLin;
using BridaRix.Application;
using BridaRix.Application.Interfaces;
using BridaRix.Domain;
using BridaRix.Domain.Projetos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace BridaRix
{
    public partial class FrmExportacao : Window
    {
        /// <summary>
        /// Holds the four required services; the constructor rejects null for each of them.
        /// </summary>
        private readonly IExportacaoService _exportacao;
        private readonly IFiltrosDeExportacaoService _filtros;
        private readonly IConfiguracoesDeNomeacaoService _configuracoesNomeacao;
        private readonly ICorelAutomationService _corelAutomation;
        /// <summary>
        /// Holds the filter catalogue plus the active filter, grouping mode and last folder.
        /// CarregarFiltros replaces this whole object from _filtros.Obter, so any unsaved in-memory
        /// edit is lost when it runs.
        /// </summary>
        private ConfiguracoesDeExportacaoModel _config;
        /// <summary>
        /// The last preview built, or null when there is no filter or building it failed. The
        /// export button and the export click both need it non-null with at least one item.
        /// </summary>
        private PreviaDeExportacao _previa;
        /// <summary>
        /// While true, both combo SelectionChanged handlers do nothing. This stops filling a combo
        /// from saving settings or rebuilding the preview halfway through the fill.
        /// </summary>
        private bool _carregandoFiltros;
        /// <summary>
        /// The project and the projects service are both optional. The cuts-folder option only
        /// shows up when both were passed in.
        /// </summary>
        private readonly ProjetoEncontrado _projetoAtivo;
        private readonly IProjetosService _projetos;

        public FrmExportacao(
            IExportacaoService exportacao,
            IFiltrosDeExportacaoService filtros,
            IConfiguracoesDeNomeacaoService configuracoesNomeacao,
            ICorelAutomationService corelAutomation,
            ProjetoEncontrado projetoAtivo = null,
            IProjetosService projetos = null)
        {
            // Runs first so that the named controls exist before the lines below touch them.
            InitializeComponent();

            // Regras do app: janela nova do produto nasce dentro do Corel e o Corel
            // segue usável (sem Topmost/Modal).
            LimitadorDeJanela.PrenderNaAreaDoCorel(this);
            LimitadorDeJanela.PermitirInteracaoDuranteModal(this);

            _exportacao = exportacao ?? throw new ArgumentNullException(nameof(exportacao));
            _filtros = filtros ?? throw new ArgumentNullException(nameof(filtros));
            _configuracoesNomeacao = configuracoesNomeacao ?? throw new ArgumentNullException(nameof(configuracoesNomeacao));
            _corelAutomation = corelAutomation ?? throw new ArgumentNullException(nameof(corelAutomation));
            _projetoAtivo = projetoAtivo;
            _projetos = projetos;

            // Without both a project and a projects service, the checkbox keeps its XAML
            // visibility, and UsarPastaDoProjeto stays false anyway.
            if (_projetoAtivo != null && _projetos != null)
            {
                chkPastaDoProjeto.Content = "Salvar na pasta de cortes do projeto " + _projetoAtivo.Modelo;
                chkPastaDoProjeto.ToolTip = _projetoAtivo.Pasta;
                chkPastaDoProjeto.Visibility = Visibility.Visible;
            }

            // Called here so the button text matches the checkbox state before the first render.
            AtualizarTextoDoBotaoExportar();

            // The order matters: CarregarFiltros fills _config, CarregarModoArquivos then reads
            // the saved mode from it, and AtualizarPrevia needs both the filter and the mode.
            Loaded += delegate
            {
                CarregarFiltros(null);
                CarregarModoArquivos();
                AtualizarPrevia();
            };
        }

        private FiltroDeExportacao FiltroSelecionado => cmbFiltro.SelectedItem as FiltroDeExportacao;
        /// <summary>
        /// Falls back to the single-file-per-piece-type mode when nothing is selected yet.
        /// </summary>
        private string ModoSelecionado => (cmbModoArquivos.SelectedItem as string) ?? "Um arquivo por tipo de peça";

        /// <summary>Combo do "Agrupar em": carrega as opções da config e seleciona a salva.</summary>
        private void CarregarModoArquivos()
        {
            // Raising the guard keeps the SelectionChanged that the assignment below triggers from
            // saving the mode back over itself.
            _carregandoFiltros = true;
            try
            {
                cmbModoArquivos.ItemsSource = ModosDeArquivo.Todos;
                cmbModoArquivos.SelectedItem = ModosDeArquivo.Todos.Contains(_config?.ModoArquivos)
                    ? _config.ModoArquivos
                    : "Um arquivo por tipo de peça";
            }
            finally
            {
                _carregandoFiltros = false;
            }
        }

        private void cmbModoArquivos_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Also returns while _config is null, because there is nowhere to store the mode yet.
            if (_carregandoFiltros || _config == null) return;
            _config.ModoArquivos = ModoSelecionado;
            SalvarSemIncomodar();

            // Mudar o agrupamento muda os NOMES dos arquivos (um por peça ganha o
            // nome da peça) - recalcula e atualiza a grade.
            AtualizarNomesDeArquivo();
            // The rows are the same objects with a reassigned Arquivo, so the grid is refreshed to
            // re-read the names.
            dgPrevia.Items.Refresh();
            AtualizarResumo();
        }

        /// <summary>
        /// Asks the export service for each item's file name under the current mode and filter, and
        /// writes it back onto the item. The summary count and the overwrite check both group by
        /// these names.
        /// </summary>
        private void AtualizarNomesDeArquivo()
        {
            FiltroDeExportacao filtro = FiltroSelecionado;
            if (_previa == null || filtro == null) return;
            foreach (ItemDeExportacao item in _previa.Itens)
            {
                // Overwrites the name that GerarPrevia produced, so this must run after every
                // rebuild or mode change.
                item.Arquivo = _exportacao.NomeDoArquivo(item, ModoSelecionado, filtro);
            }
        }

        /// <summary>Resumo HONESTO: quantos arquivos cada modo vai criar de verdade (muito arquivo assusta).</summary>
        private void AtualizarResumo()
        {
            if (_previa == null)
            {
                lblResumo.Text = string.Empty;
                return;
            }

            // Counts distinct names ignoring case, because that is how many files will actually be
            // written. For example, items named "A.x", "a.x" and "B.x" give 3 forms in 2 files.
            int arquivos = _previa.Itens.Select(i => i.Arquivo).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            int alertas = _previa.Itens.Count(i => i.Alerta);
            int semPeca = _previa.Itens.Count(i => string.IsNullOrEmpty(i.TipoPeca));

            string resumo = _previa.Itens.Count + " forma(s) em " + arquivos + " arquivo(s)";
            if (alertas > 0) resumo += "  ·  " + alertas + " com alerta (em destaque)";
            // In the single-file mode every shape goes into one file, so items with no piece type
            // need no separate warning there.
            if (semPeca > 0 && ModoSelecionado != "Tudo num arquivo só")
                resumo += "  ·  " + semPeca + " sem peça identificada (vão para \"Sem-peca\")";
            if (_previa.Ignoradas > 0) resumo += "  ·  " + _previa.Ignoradas + " ignorada(s) (sem nome, técnicas ou fora do filtro)";
            lblResumo.Text = resumo;
        }

        // ----------------------------------------------------------- filtros

        /// <summary>Recarrega o catálogo e preenche o combo. Não dispara a prévia —
        /// quem chama decide quando atualizar.</summary>
        private void CarregarFiltros(string nomeParaSelecionar)
        {
            // The try/finally ensures that an exception from Obter still drops the guard.
            _carregandoFiltros = true;
            try
            {
                _config = _filtros.Obter();
                // Clearing ItemsSource first forces the combo to rebind even if Obter returns the
                // same list instance.
                cmbFiltro.ItemsSource = null;
                cmbFiltro.ItemsSource = _config.Filtros;

                string alvo = nomeParaSelecionar ?? _config.FiltroAtivo;
                // The name match is exact and case-sensitive. If nothing matches, the first filter
                // is selected, and with an empty catalogue the selection becomes null.
                cmbFiltro.SelectedItem = _config.Filtros.FirstOrDefault(f => f.Nome == alvo)
                                          ?? _config.Filtros.FirstOrDefault();
            }
            finally
            {
                _carregandoFiltros = false;
            }

            // Runs outside the guard so the Edit, Delete and Export buttons follow the new
            // selection.
            AtualizarBotoes();
        }

        private void cmbFiltro_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_carregandoFiltros) return;

            FiltroDeExportacao filtro = FiltroSelecionado;
            // Saves only when the active filter really changed, so reselecting the same filter
            // writes nothing.
            if (filtro != null && _config.FiltroAtivo != filtro.Nome)
            {
                // Lembra o último filtro usado.
                _config.FiltroAtivo = filtro.Nome;
                SalvarSemIncomodar();
            }

            AtualizarPrevia();
        }

        private void btnNovoFiltro_Click(object sender, RoutedEventArgs e)
        {
            // NomeLivre makes the default name unique before the editor opens.
            FiltroDeExportacao novo = _filtros.CriarFiltroVazio(NomeLivre("Novo filtro"));

            IEnumerable<string> ocupados = _config.Filtros.Select(f => f.Nome);
            // Passes every existing name so the editor can refuse a duplicate.
            if (!AbrirEditor(novo, ocupados, out FiltroDeExportacao salvo)) return;

            _config.Filtros.Add(salvo);
            _config.FiltroAtivo = salvo.Nome;
            // If saving fails, Salvar has already reloaded the catalogue, so the added filter is
            // discarded and the preview is left alone.
            if (!Salvar()) return;

            // Reloads from storage and selects the new filter by name, then rebuilds the preview
            // for it.
            CarregarFiltros(salvo.Nome);
            AtualizarPrevia();
        }

        private void btnEditarFiltro_Click(object sender, RoutedEventArgs e)
        {
            FiltroDeExportacao atual = FiltroSelecionado;
            if (atual == null) return;

            // Edita um clone: o "Cancelar" do editor não pode deixar a alteração pela metade na memória.
            FiltroDeExportacao copia = _filtros.Clonar(atual);
            // Leaves the edited filter out of the taken names, so saving it under its own name is
            // allowed.
            IEnumerable<string> ocupados = _config.Filtros.Where(f => f != atual).Select(f => f.Nome);

            if (!AbrirEditor(copia, ocupados, out FiltroDeExportacao salvo)) return;

            // Replaces the filter in the same position so the combo order is kept.
            int indice = _config.Filtros.IndexOf(atual);
            _config.Filtros[indice] = salvo;
            _config.FiltroAtivo = salvo.Nome;
            if (!Salvar()) return;

            CarregarFiltros(salvo.Nome);
            AtualizarPrevia();
        }

        private void btnExcluirFiltro_Click(object sender, RoutedEventArgs e)
        {
            FiltroDeExportacao atual = FiltroSelecionado;
            if (atual == null) return;

            if (Mensagem.Show(this,
                    "Excluir o filtro \"" + atual.Nome + "\"?",
                    "Exportar Peças",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            _config.Filtros.Remove(atual);
            // Makes the first remaining filter the active one, or null when the list is now empty.
            _config.FiltroAtivo = _config.Filtros.FirstOrDefault()?.Nome;
            if (!Salvar()) return;

            // Passing null selects FiltroAtivo, which was set just above.
            CarregarFiltros(null);
            AtualizarPrevia();
        }

        /// <summary>Abre a janelinha e devolve o filtro salvo (null se cancelou).</summary>
        private bool AbrirEditor(FiltroDeExportacao filtro, IEnumerable<string> nomesOcupados, out FiltroDeExportacao salvo)
        {
            // Returns false when the editor was not confirmed; salvo is only meaningful when the
            // result is true.
            salvo = null;

            var editor = new FrmFiltroExportacao(
                filtro,
                ElementosConhecidos(),
                ClassesConhecidas(),
                nomesOcupados,
                _corelAutomation)
            { Owner = this };

            // Attaches context help to the editor window before it is shown modally.
            AjudaDeContexto.Ligar(editor);

            if (editor.ShowDialog() != true) return false;

            salvo = editor.Filtro;
            return true;
        }

        /// <summary>Elementos da malha: os da tela de nomeação + o próprio TagNomeGbos.</summary>
        private List<string> ElementosConhecidos()
        {
            var lista = new List<string>();
            try
            {
                List<string> dados = _configuracoesNomeacao.Obter().Elementos;
                if (dados != null) lista.AddRange(dados.Where(x => !string.IsNullOrWhiteSpace(x)));
            }
            catch
            {
                // Sem a malha carregada o filtro ainda pode ser montado à mão.
            }

            // The check is case-sensitive and adds TagNomeGbos at the end only when that exact
            // text is missing.
            if (!lista.Contains("TagNomeGbos")) lista.Add("TagNomeGbos");

            return lista;
        }

        /// <summary>Classes da malha da tela de nomeação (só existem lá).</summary>
        private List<string> ClassesConhecidas()
        {
            try
            {
                List<string> classes = _configuracoesNomeacao.Obter().Classes;
                if (classes != null) return classes.Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
            }
            catch
            {
                // Sem a malha carregada a lista de classes fica vazia.
            }

            return new List<string>();
        }

        /// <summary>
        /// Appends an increasing number until no filter has the name, ignoring case. For example,
        /// if "Novo filtro" and "novo filtro 2" exist, the result is "Novo filtro 3".
        /// </summary>
        private string NomeLivre(string baseNome)
        {
            string nome = baseNome;
            int n = 2;
            while (_config.Filtros.Any(f => string.Equals(f.Nome, nome, StringComparison.OrdinalIgnoreCase)))
            {
                nome = baseNome + " " + n++;
            }
            return nome;
        }

        /// <summary>
        /// Used for deliberate catalogue changes. On failure it shows the error and reloads _config
        /// from storage, so the memory does not drift from what was saved, and it returns false so
        /// the caller stops.
        /// </summary>
        private bool Salvar()
        {
            try
            {
                _filtros.Salvar(_config);
                return true;
            }
            catch (Exception ex)
            {
                Mensagem.Erro(this, "Não foi possível salvar os filtros.", ex, null, "Exportar Peças");
                // This reload replaces _config and reselects the saved active filter.
                CarregarFiltros(null);
                return false;
            }
        }

        /// <summary>Salva em silêncio (troca de filtro, modo de arquivo, última pasta) -
        /// falha de gravação não pode travar o uso.</summary>
        private void SalvarSemIncomodar()
        {
            try
            {
                _filtros.Salvar(_config);
            }
            catch
            {
                // Disco indisponível: o uso segue na sessão com o que foi mantido em memória.
            }
        }

        // ------------------------------------------------------------- prévia

        private void btnAtualizarPrevia_Click(object sender, RoutedEventArgs e)
        {
            AtualizarPrevia();
        }

        /// <summary>
        /// Rebuilds the preview for the selected filter and renames the items for the current mode,
        /// then refreshes the grid, scope label and summary. Any failure clears the preview, which
        /// also disables export.
        /// </summary>
        private void AtualizarPrevia()
        {
            try
            {
                Cursor = Cursors.Wait;

                FiltroDeExportacao filtro = FiltroSelecionado;
                // The early return still passes through the finally block, so the cursor is reset
                // and the buttons are updated.
                if (filtro == null)
                {
                    _previa = null;
                    dgPrevia.ItemsSource = null;
                    lblEscopo.Text = "Nenhum filtro cadastrado - crie um em \"Novo\".";
                    lblResumo.Text = string.Empty;
                    return;
                }

                // Everything below reads this object, so a throw here lands in the catch with
                // _previa cleared.
                _previa = _exportacao.GerarPrevia(filtro);

                // A prévia passa a falar a verdade sobre o NOME de cada arquivo, já
                // considerando o agrupamento escolhido (um por peça/tipo muda os nomes).
                AtualizarNomesDeArquivo();

                dgPrevia.ItemsSource = _previa.Itens;
                lblEscopo.Text = "Escopo: " + _previa.Escopo;
                AtualizarResumo();
            }
            catch (Exception ex)
            {
                _previa = null;
                dgPrevia.ItemsSource = null;
                lblResumo.Text = string.Empty;
                Mensagem.Erro(this, "Não foi possível montar a prévia.", ex, null, "Exportar Peças");
            }
            finally
            {
                // Runs on every path, including errors, so the window never stays on the wait
                // cursor.
                Cursor = null;
                AtualizarBotoes();
            }
        }

        private void AtualizarBotoes()
        {
            bool temFiltro = FiltroSelecionado != null;
            btnEditarFiltro.IsEnabled = temFiltro;
            btnExcluirFiltro.IsEnabled = temFiltro;
            // Export needs a filter and a preview with at least one item; an empty preview keeps
            // the button disabled.
            btnExportar.IsEnabled = temFiltro && _previa != null && _previa.Itens.Count > 0;
        }

        // ------------------------------------------------------------ exportar

        private void btnExportar_Click(object sender, RoutedEventArgs e)
        {
            FiltroDeExportacao filtro = FiltroSelecionado;
            // Repeats the button's own enabling condition in case the click arrives with stale
            // state.
            if (filtro == null || _previa == null || _previa.Itens.Count == 0) return;

            int comAlerta = _previa.Itens.Count(i => i.Alerta);
            // Shapes with an alert do not block the export; the user just has to say Yes to
            // continue.
            if (comAlerta > 0)
            {
                // Não trava - avisa na hora H.
                if (Mensagem.Show(this,
                        comAlerta + " forma(s) estão com alerta (em destaque na lista) e vão sair com a cor original.\n\nExportar mesmo assim?",
                        "Exportar Peças",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
            }

            // Extensão oficial do Corel derivada do filtro - nunca digitada à mão.
            string extensao;
            try
            {
                // An unsupported format makes this throw; its message is shown as a warning and
                // nothing is exported.
                extensao = _exportacao.ExtensaoDoFormato(filtro.Formato);
            }
            catch (Exception ex)
            {
                Mensagem.Show(this, ex.Message, "Exportar Peças", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string modo = ModoSelecionado;

            // Com o projeto aberto e a opção marcada, os cortes vão para outro caminho:
            // a pasta "cortes", dentro da pasta do projeto.
            bool paraOProjeto = UsarPastaDoProjeto;

            string destino;
            // The cuts folder takes priority over both dialogs. Single-file mode asks for a file
            // name; the other modes ask for a folder.
            if (paraOProjeto) destino = DestinoNoProjeto(filtro, extensao, modo);
            else if (modo == "Tudo num arquivo só") destino = EscolherArquivo(filtro, extensao);
            else destino = EscolherPasta();
            // A null destination means the user cancelled or the folder could not be resolved.
            if (destino == null) return;

            // Sobrescrita silenciosa nunca.
            if (modo != "Tudo num arquivo só" && !ConfirmarSubstituicao(destino)) return;

            // Remembers the current Topmost value so the finally block can restore it.
            bool prendeu = Topmost;
            try
            {
                // A janela sai de cima durante a exportação.
                Topmost = false;
                Cursor = Cursors.Wait;

                // Passes this window's native handle to Exportar, converted to an int.
                int janelaCorel = new WindowInteropHelper(this).Handle.ToInt32();
                ResultadoExportacao resultado = _exportacao.Exportar(_previa.Itens, filtro, modo, destino, janelaCorel);

                // Salva a última pasta para a próxima exportação - SÓ exportação comum.
                // Ir em cortes do projeto não pode mudar ela.
                if (!paraOProjeto)
                {
                    // Single-file mode stores the file's folder, while the folder modes store the
                    // chosen folder itself.
                    _config.UltimaPasta = modo == "Tudo num arquivo só" ? System.IO.Path.GetDirectoryName(destino) : destino;
                    SalvarSemIncomodar();
                }

                // This runs for every export, not only cuts-folder ones, because the method
                // decides from where the first file landed.
                RegistrarNoHistoricoDoProjeto(resultado, filtro);

                Cursor = null;

                var relatorio = new System.Text.StringBuilder();
                // The report takes its folder from the first exported file, lists at most 25 files
                // and 15 warnings, and uses the warning icon whenever there are failures.
                int formasTotais = resultado.Arquivos.Sum(a => a.Formas);
                relatorio.AppendLine(formasTotais + " forma(s) exportada(s) em " + resultado.Arquivos.Count + " arquivo(s):");
                relatorio.AppendLine(System.IO.Path.GetDirectoryName(resultado.Arquivos[0].Caminho));
                relatorio.AppendLine();
                foreach (ArquivoExportado arq in resultado.Arquivos.Take(25))
                {
                    relatorio.AppendLine("  • " + System.IO.Path.GetFileName(arq.Caminho) + "  (" + arq.Formas + ")");
                }
                if (resultado.Arquivos.Count > 25)
                    relatorio.AppendLine("  ... e mais " + (resultado.Arquivos.Count - 25) + ".");

                if (resultado.Falhas.Count > 0)
                {
                    relatorio.AppendLine();
                    relatorio.AppendLine("Avisos (" + resultado.Falhas.Count + "):");
                    foreach (string f in resultado.Falhas.Take(15)) relatorio.AppendLine("  • " + f);
                    if (resultado.Falhas.Count > 15) relatorio.AppendLine("  ... e mais " + (resultado.Falhas.Count - 15) + ".");
                }

                Mensagem.Show(this, relatorio.ToString(), "Exportar Peças", MessageBoxButton.OK,
                    resultado.Falhas.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (OperationCanceledException)
            {
                Cursor = null;
                Mensagem.Show(this, "Exportação cancelada - nenhum arquivo foi gerado.", "Exportar Peças",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Cursor = null;
                Mensagem.Erro(this, "Não foi possível exportar.", ex, null, "Exportar Peças");
            }
            finally
            {
                // Puts the window back to its earlier Topmost state and brings it to the front
                // whatever the outcome.
                Cursor = null;
                Topmost = prendeu;
                Activate();
            }
        }

        /// <summary>
        /// Uses a save dialog limited to the filter's extension. For example, format "X" with
        /// extension ".ext" gives the filter "X (*.ext)|*.ext". Returns the chosen path, or null
        /// when cancelled.
        /// </summary>
        private string EscolherArquivo(FiltroDeExportacao filtro, string extensao)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Exportar peças",
                Filter = filtro.Formato + " (*" + extensao + ")|*" + extensao,
                DefaultExt = extensao,
                AddExtension = true,
                OverwritePrompt = true,
                FileName = _exportacao.NomeSugerido(filtro)
            };

            // Opens in the last folder only if that folder still exists.
            if (!string.IsNullOrWhiteSpace(_config.UltimaPasta) && System.IO.Directory.Exists(_config.UltimaPasta))
                dialog.InitialDirectory = _config.UltimaPasta;

            return dialog.ShowDialog(this) == true ? dialog.FileName : null;
        }

        /// <summary>
        /// Opens the Windows Forms folder picker with this window as its Win32 owner. Topmost is
        /// off while the picker is open and restored afterwards. Returns null on cancel.
        /// </summary>
        private string EscolherPasta()
        {
            bool prendeu = Topmost;
            try
            {
                Topmost = false;
                using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
                {
                    dialog.Description = "Pasta onde os arquivos serão salvos (um arquivo por tipo de peça / por peça)";
                    dialog.ShowNewFolderButton = true;
                    if (!string.IsNullOrWhiteSpace(_config.UltimaPasta) && System.IO.Directory.Exists(_config.UltimaPasta))
                        dialog.SelectedPath = _config.UltimaPasta;

                    // Dono do diálogo: esta janela, vista como Win32.
                    var owner = new JanelaWin32(new WindowInteropHelper(this).Handle);
                    return dialog.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
                }
            }
            finally
            {
                Topmost = prendeu;
                Activate();
            }
        }

        /// <summary>
        /// Lists the distinct planned file names, ignoring case, that already exist in the folder.
        /// It asks only if at least one exists, shows up to 15 of them, and returns true only on
        /// Yes.
        /// </summary>
        private bool ConfirmarSubstituicao(string pasta)
        {
            var existentes = _previa.Itens.Select(i => i.Arquivo).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(nome => System.IO.File.Exists(System.IO.Path.Combine(pasta, nome))).ToList();
            if (existentes.Count == 0) return true;

            var msg = new System.Text.StringBuilder();
            msg.AppendLine(existentes.Count + " arquivo(s) já existem nesta pasta e serão substituídos:");
            msg.AppendLine();
            foreach (string nome in existentes.Take(15)) msg.AppendLine("  • " + nome);
            if (existentes.Count > 15) msg.AppendLine("  ... e mais " + (existentes.Count - 15) + ".");
            msg.AppendLine();
            msg.Append("Continuar?");

            return Mensagem.Show(this, msg.ToString(), "Exportar Peças",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        // ----------------------------------------------- pasta do projeto aberto

        /// <summary>Só vale com projeto aberto E a opção marcada - com o projeto fechado o
        /// checkbox some.</summary>
        private bool UsarPastaDoProjeto => _projetoAtivo != null && _projetos != null && chkPastaDoProjeto.IsChecked == true;

        private void chkPastaDoProjeto_Changed(object sender, RoutedEventArgs e)
        {
            AtualizarTextoDoBotaoExportar();
        }

        private void AtualizarTextoDoBotaoExportar()
        {
            // The text depends on UsarPastaDoProjeto, which reads the checkbox state.
            if (btnExportar == null) return;   // o evento dispara antes do InitializeComponent terminar
            // "..." é o contrato de que o botão abre diálogo: indo para a pasta do projeto
            // não tem diálogo nenhum, e o rótulo tem que refletir isso.
            btnExportar.Content = UsarPastaDoProjeto ? "Exportar" : "Exportar...";
        }

        /// <summary>
        /// O destino dentro de <c>[projeto]\cortes</c>, com a confirmação no mesmo
        /// degrau do diálogo nativo que ele substitui: criar é feito sem perguntar
        /// (uma pasta vazia não custa nada), mas SOBRESCREVER arquivo que já está lá
        /// é decisão irreversível e vai para o usuário. No "tudo num arquivo só" o
        /// nome é o sugerido pelo catálogo; nos modos de pasta o ConfirmarSubstituicao
        /// revisa os nomes depois.
        /// </summary>
        private string DestinoNoProjeto(FiltroDeExportacao filtro, string extensao, string modo)
        {
            string pasta;
            try
            {
                pasta = _projetos.ObterPastaDeCortes(_projetoAtivo.Pasta);
            }
            catch (Exception ex)
            {
                Mensagem.Erro(this, "Não foi possível usar a pasta de cortes do projeto.", ex, null, "Exportar Peças");
                return null;
            }

            // The folder modes return the folder alone; ConfirmarSubstituicao checks those file
            // names afterwards.
            if (modo != "Tudo num arquivo só") return pasta;

            string nome = _exportacao.NomeSugerido(filtro);
            // Adds the extension only when it is missing, ignoring case. For example, "Pecas" with
            // ".ext" becomes "Pecas.ext", while "Pecas.EXT" is kept as it is.
            if (!nome.EndsWith(extensao, StringComparison.OrdinalIgnoreCase)) nome += extensao;

            string caminho = System.IO.Path.Combine(pasta, nome);
            if (System.IO.File.Exists(caminho) &&
                Mensagem.Show(this, "\"" + nome + "\" já existe na pasta de cortes do projeto e será substituído.\n\nContinuar?",
                    "Exportar Peças", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return null;

            return caminho;
        }

        /// <summary>
        /// Um resumo na timeline do projeto - só quando os arquivos exportados
        /// caem dentro de um projeto; fora de projeto nada é registrado.
        /// </summary>
        private void RegistrarNoHistoricoDoProjeto(ResultadoExportacao resultado, FiltroDeExportacao filtro)
        {
            try
            {
                if (_projetos == null || resultado?.Arquivos == null || resultado.Arquivos.Count == 0) return;

                string caminho = resultado.Arquivos[0].Caminho;
                ProjetoEncontrado projeto = _projetos.ResolverProjetoDoArquivo(caminho);
                if (projeto == null) return;

                string pasta = System.IO.Path.GetDirectoryName(caminho) ?? "";
                // Records the folder relative to the project. For example, project "P" with files
                // in "P\cortes" gives "cortes"; a folder the same length or shorter gives
                // "(raiz)".
                string para = pasta.Length > projeto.Pasta.Length ? pasta.Substring(projeto.Pasta.Length).TrimStart('\\') : "(raiz)";

                _projetos.RegistrarEvento(projeto.Pasta, new EventoDoProjeto
                {
                    Tipo = "Exportado",
                    Detalhe = string.Format("{0} arquivo(s), {1} forma(s) - filtro \"{2}\"",
                        resultado.Arquivos.Count, resultado.Arquivos.Sum(a => a.Formas), filtro?.Nome),
                    Para = para
                });
            }
            catch
            {
                // Nunca quebra a exportação: o resumo que o usuário olha é o do relatório.
            }
        }

        private void btnFechar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>Envoltório que expõe só o handle para o FolderBrowserDialog (dono WPF vira Win32).</summary>
        private sealed class JanelaWin32 : System.Windows.Forms.IWin32Window
        {
            public JanelaWin32(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; }
        }
    }
}
