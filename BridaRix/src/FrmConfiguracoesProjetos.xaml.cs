/*
 * Edits the shared project settings kept under the working directory chosen on this computer.
 * These cover the working-directory path, the subfolder and status lists, which subfolder each
 * kind of drawing uses, the consumption parameters, the main-drawing naming rule and the
 * production folders. AtualizarTela asks _diretorio for the path and its state, and only in the
 * Pronto state loads the shared configuration into the controls. Salvar reads the controls back
 * into that same model and writes it together with the read stamp, so a concurrent edit comes back
 * as a conflict. Change handlers set _alterado only after loading has finished, guarded by
 * _configuracaoCarregada and the _preenchendo flags, and ConfirmarDescartarAlteracoes checks that
 * flag before a folder change or before closing. Production folder changes are measured against
 * the last read or saved production settings, and files are moved only after the configuration has
 * been written.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using BridaRix.Application;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Projetos;
using Microsoft.Win32;
using TextBox = System.Windows.Controls.TextBox;
using WinForms = System.Windows.Forms;

namespace BridaRix
{
    public partial class FrmConfiguracoesProjetos : Window
    {
        /// <summary>
        /// Brazilian Portuguese culture used for all decimal input and display, so the comma is the
        /// decimal separator: 1380.5 is shown as "1380,5" and "3,5" parses as 3.5.
        /// </summary>
        private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");

        /// <summary>
        /// Source of the working-directory path, its state and the shared configuration; the
        /// constructor throws when it is null.
        /// </summary>
        private readonly IDiretorioDeTrabalhoService _diretorio;
        /// <summary>
        /// Backing lists bound to lstSubpastas and lstStatus; the list buttons edit these
        /// collections, and Salvar copies them into the model.
        /// </summary>
        private readonly ObservableCollection<string> _subpastas = new ObservableCollection<string>();
        private readonly ObservableCollection<string> _status = new ObservableCollection<string>();

        /// <summary>
        /// Stamp returned when the configuration was read or last saved. It is passed back with
        /// each save and replaced by the value the save returns, and a ConflitoDeGravacaoException
        /// from that save is treated as someone else having written after the read.
        /// </summary>
        private DateTime _carimboDaLeitura;
        /// <summary>
        /// Model as last read; Salvar writes into this same instance, so properties this window
        /// does not edit keep their stored values.
        /// </summary>
        private ConfiguracaoCompartilhadaDeProjetosModel _configLida;
        /// <summary>
        /// True only after CarregarConfiguracaoCompartilhada has filled every control; it enables
        /// the tabs and the Save button and lets the change handlers set _alterado.
        /// </summary>
        private bool _configuracaoCarregada;
        /// <summary>
        /// Unsaved-edit flag checked by ConfirmarDescartarAlteracoes before a directory change or
        /// closing.
        /// </summary>
        private bool _alterado;

        /// <summary>"Raiz do projeto" aparece no combo de cada Designada.</summary>
        private const string RaizDoProjeto = "(raiz do projeto)";
        /// <summary>
        /// Set while AtualizarCombosDesignados replaces combo sources and selections, so the
        /// SelectionChanged events this raises do not count as edits; _preenchendoRegra plays the
        /// same role for MostrarRegraDoDesenho.
        /// </summary>
        private bool _preenchendoCombos;
        private bool _preenchendoRegra;

        public FrmConfiguracoesProjetos(IDiretorioDeTrabalhoService diretorio)
        {
            InitializeComponent();
            TelveLin.LimitadorDeJanela.PrenderNaAreaDoCorel(this);
            _diretorio = diretorio ?? throw new ArgumentNullException(nameof(diretorio));

            lstSubpastas.ItemsSource = _subpastas;
            lstStatus.ItemsSource = _status;
            // Any add, remove, replace or move in the subfolder list rebuilds the four destination
            // combos; passing null keeps each combo on the name it already showed, when that name
            // still exists.
            _subpastas.CollectionChanged += (s, e) => AtualizarCombosDesignados(null);

            // Production rows must exist before AtualizarTela, because loading writes into
            // _txtRaizDaProducao and indexes _camposDaProducao by each function key.
            MontarCamposDaProducao();
            // The combo lists the display values of DesenhoPrincipal.Campos;
            // cmbCampoDoDesenho_SelectionChanged maps the chosen value back to its key.
            cmbCampoDoDesenho.ItemsSource = DesenhoPrincipal.Campos.Select(c => c.Value).ToList();
            AtualizarTela();
        }

        // ============================== Tela ==============================

        private void AtualizarTela()
        {
            string caminho = _diretorio.ObterCaminho();
            // A null path shows as empty text.
            txtCaminho.Text = caminho ?? "";
            txtCaminho.ToolTip = caminho;

            // Each state picks a message and a colour; any state not listed, Pronto included,
            // falls to the default branch.
            SituacaoDoDiretorioDeTrabalho situacao = _diretorio.VerificarSituacao();
            switch (situacao)
            {
                case SituacaoDoDiretorioDeTrabalho.NaoConfigurado:
                    MostrarSituacao("Nenhum diretório escolhido neste computador. Clique em \"Procurar...\".", System.Windows.Media.Brushes.DarkOrange);
                    break;
                case SituacaoDoDiretorioDeTrabalho.Inacessivel:
                    MostrarSituacao("A pasta não está acessível (rede fora do ar, unidade não mapeada ou sem permissão).", System.Windows.Media.Brushes.Firebrick);
                    break;
                case SituacaoDoDiretorioDeTrabalho.NaoInicializado:
                    MostrarSituacao("A pasta existe, mas a estrutura de projetos ainda não foi criada. Clique em \"Inicializar Estrutura\".", System.Windows.Media.Brushes.DarkOrange);
                    break;
                default:
                    MostrarSituacao("✔ Pronto para uso.", System.Windows.Media.Brushes.ForestGreen);
                    break;
            }
            // The initialize button appears only when the folder exists but lacks the project
            // structure.
            btnInicializar.Visibility = situacao == SituacaoDoDiretorioDeTrabalho.NaoInicializado
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Cleared before loading, so text and selection events raised while the controls are
            // filled do not set _alterado. Clearing _subpastas here also rebuilds the combos with
            // only the root entry.
            _configuracaoCarregada = false;
            _configLida = null;
            _subpastas.Clear();
            _status.Clear();
            txtUltimaAlteracao.Text = "";

            // The configuration is read only when the structure is ready; in any other state the
            // lists stay empty and editing stays disabled.
            if (situacao == SituacaoDoDiretorioDeTrabalho.Pronto)
            {
                CarregarConfiguracaoCompartilhada();
            }

            tabListas.IsEnabled = _configuracaoCarregada;
            btnSalvar.IsEnabled = _configuracaoCarregada;
            btnRestaurarPadroes.IsEnabled = _configuracaoCarregada;
            // Reset last, so a reload or a directory change starts with no pending edits.
            _alterado = false;
        }

        private void MostrarSituacao(string texto, System.Windows.Media.Brush cor)
        {
            txtSituacao.Text = texto;
            txtSituacao.Foreground = cor;
        }

        /// <summary>
        /// Fills every section from one read of the shared configuration; _configuracaoCarregada is
        /// set only when all the steps succeed.
        /// </summary>
        private void CarregarConfiguracaoCompartilhada()
        {
            try
            {
                // The read also stores the stamp used by the next save.
                _configLida = _diretorio.ObterConfiguracaoCompartilhada(out _carimboDaLeitura);
                Preencher(_subpastas, _configLida.Subpastas);
                Preencher(_status, _configLida.Status);
                // Combos are refreshed after the subfolder list is filled, because each desired
                // name must be among the options before it can be selected.
                AtualizarCombosDesignados(DesignadasDe(_configLida));
                MostrarParametrosDeConsumo(_configLida);
                MostrarRegraDoDesenho(_configLida.RegraDoDesenhoPrincipal);
                // A missing production section is replaced by defaults; this value is the baseline
                // that Salvar compares against to find folders that move.
                _producaoLida = (_configLida.Producao ?? new ConfiguracaoDaProducao()).Copia();
                MostrarProducao(_producaoLida);
                MostrarUltimaAlteracao(_configLida);
                _configuracaoCarregada = true;
            }
            catch (Exception erro)
            {
                // A read failure is shown in the state line rather than in a dialog;
                // _configuracaoCarregada stays false, so the tabs and Save stay disabled.
                MostrarSituacao(erro.Message, System.Windows.Media.Brushes.Firebrick);
            }
        }

        private void MostrarUltimaAlteracao(ConfiguracaoCompartilhadaDeProjetosModel config)
        {
            // Shows nothing when no author is recorded; otherwise shows the author and the date as
            // stored text.
            txtUltimaAlteracao.Text = string.IsNullOrEmpty(config?.AlteradoPor)
                ? ""
                : "Última alteração: " + config.AlteradoPor + " em " + config.AlteradoEm;
        }

        /// <summary>
        /// Replaces the contents item by item, so the bound collection stays the same instance; a
        /// null source just empties it. For _subpastas, each Clear and Add raises CollectionChanged
        /// and rebuilds the combos.
        /// </summary>
        private static void Preencher(ObservableCollection<string> destino, IEnumerable<string> origem)
        {
            destino.Clear();
            foreach (string item in origem ?? Enumerable.Empty<string>())
            {
                destino.Add(item);
            }
        }

        // ====================== Caminho e inicialização =======================

        private void btnProcurar_Click(object sender, RoutedEventArgs e)
        {
            // Pending edits belong to the current directory, so the user can save, discard or
            // cancel before switching.
            if (!ConfirmarDescartarAlteracoes())
            {
                return;
            }
            // The dialog starts at the current path when it exists; null means the user cancelled.
            string escolhida = EscolherPasta(_diretorio.ObterCaminho());
            if (escolhida == null)
            {
                return;
            }

            // Quem escolhe a pasta "Projetos" ou "_IS" do diretorio de trabalho por engano
            // recebe a oferta de usar a pasta acima - desde que exista "_IS" ao lado.
            string ultima = Path.GetFileName(escolhida.TrimEnd('\\', '/'));
            string acima = Path.GetDirectoryName(escolhida.TrimEnd('\\', '/'));
            // Trailing separators are trimmed first, because the file name of "D:\Trab\Projetos\"
            // is empty. Example: choosing D:\Trab\Projetos while D:\Trab\_IS exists offers D:\Trab
            // instead; acima is null when the path has no parent.
            bool parecePastaInterna = (ValidacaoDeNomes.MesmoNome(ultima, "Projetos") || ValidacaoDeNomes.MesmoNome(ultima, "_IS"))
                && acima != null && Directory.Exists(Path.Combine(acima, "_IS"));
            if (parecePastaInterna
                && Mensagem.Show(this,
                    "A pasta escolhida parece ser uma pasta INTERNA do diretório de trabalho:\n" + escolhida +
                    "\n\nUsar a pasta acima dela como diretório de trabalho?\n" + acima,
                    "BridaRix", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                escolhida = acima;
            }

            // If writing the path fails, the error is shown and the screen keeps the previous
            // directory.
            try
            {
                _diretorio.DefinirCaminho(escolhida);
            }
            catch (Exception erro)
            {
                Mensagem.Erro(this, "Não foi possível gravar o caminho.", erro);
                return;
            }
            // Reloads everything for the new directory, including its state and configuration.
            AtualizarTela();
        }

        private void btnInicializar_Click(object sender, RoutedEventArgs e)
        {
            string caminho = _diretorio.ObterCaminho();
            MessageBoxResult resposta = Mensagem.Show(this,
                "Criar a estrutura de projetos em:\n" + caminho +
                "\n\nSerão criadas as pastas \"_IS\" (configuração compartilhada) e \"Projetos\". " +
                "Nada que já existe na pasta é alterado.",
                "BridaRix", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            // Any answer other than OK, closing the dialog included, leaves the folder untouched.
            if (resposta != MessageBoxResult.OK)
            {
                return;
            }
            try
            {
                _diretorio.InicializarEstrutura();
            }
            catch (Exception erro)
            {
                Mensagem.Erro(this, "Não foi possível criar a estrutura.", erro);
            }
            // The screen is refreshed even after a failure, so the state line shows whatever now
            // exists.
            AtualizarTela();
        }

        /// <summary>FolderBrowserDialog (WinForms): a pasta de trabalho pode ser de rede. O TopMost
        /// da janela fica desligado enquanto o dialogo esta aberto.</summary>
        private string EscolherPasta(string inicial, string descricao = "Diretório de trabalho da empresa (pode ser uma pasta de rede)")
        {
            // The previous value is restored in finally even if the dialog throws, and Activate
            // then brings this window back to the front.
            bool topmost = Topmost;
            try
            {
                Topmost = false;
                using (var dialogo = new WinForms.FolderBrowserDialog
                {
                    Description = descricao,
                    ShowNewFolderButton = true
                })
                {
                    if (!string.IsNullOrWhiteSpace(inicial) && Directory.Exists(inicial))
                    {
                        dialogo.SelectedPath = inicial;
                    }
                    // The WPF handle is wrapped so WinForms accepts this window as the dialog's
                    // owner.
                    var dono = new JanelaWin32(new System.Windows.Interop.WindowInteropHelper(this).Handle);
                    return dialogo.ShowDialog(dono) == WinForms.DialogResult.OK ? dialogo.SelectedPath : null;
                }
            }
            finally
            {
                Topmost = topmost;
                Activate();
            }
        }

        // ============================ Subpastas =============================

        private void lstSubpastas_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Selecting an entry copies it into the text box, which is where Atualizar takes the
            // new name from.
            if (lstSubpastas.SelectedItem is string item)
            {
                txtSubpasta.Text = item;
            }
        }

        private void btnAdicionarSubpasta_Click(object sender, RoutedEventArgs e)
        {
            Adicionar(_subpastas, lstSubpastas, txtSubpasta, ValidacaoDeNomes.ValidarNomeDeSubpasta, "subpasta");
        }

        private void btnAtualizarSubpasta_Click(object sender, RoutedEventArgs e)
        {
            // Renomear uma subpasta atualiza as Designadas que apontavam pra ela, senao a nova
            // configuracao passa a apontar pra uma pasta que nao existe mais.
            string antes = lstSubpastas.SelectedItem as string;
            // Selections are captured before the rename, because replacing the list item rebuilds
            // the combos and any combo showing the old name falls back to the root entry.
            string[] designadasAntes = CombosDesignados.Select(c => c.SelectedItem as string).ToArray();
            Atualizar(_subpastas, lstSubpastas, txtSubpasta, ValidacaoDeNomes.ValidarNomeDeSubpasta, "subpasta");
            string depois = lstSubpastas.SelectedItem as string;
            // Nothing is remapped when nothing was selected, when the update was refused, or when
            // the name stayed the same.
            if (antes == null || depois == null || antes == depois)
            {
                return;
            }
            // Example: before [Cortes, root, Mapas, Cortes], renaming Cortes to DXF gives [DXF,
            // root, Mapas, DXF].
            AtualizarCombosDesignados(designadasAntes.Select(v => v == antes ? depois : v).ToArray());
        }

        private void btnRemoverSubpasta_Click(object sender, RoutedEventArgs e)
        {
            // Designations that pointed at a removed name fall back to the root entry when the
            // combos rebuild.
            Remover(_subpastas, lstSubpastas, txtSubpasta, "subpasta", minimo: 0);
        }

        /// <summary>
        /// Moving reorders the subfolder list and, through CollectionChanged, rebuilds the combos
        /// while keeping their selections by name.
        /// </summary>
        private void btnSubirSubpasta_Click(object sender, RoutedEventArgs e) => Mover(_subpastas, lstSubpastas, -1);
        private void btnDescerSubpasta_Click(object sender, RoutedEventArgs e) => Mover(_subpastas, lstSubpastas, +1);

        // ========================= Parametros de consumo ========================

        private void MostrarParametrosDeConsumo(ConfiguracaoCompartilhadaDeProjetosModel config)
        {
            // Format "0.##" keeps at most two decimals and no grouping: 1380 shows as "1380" and
            // 2.5 as "2,5".
            txtLarguraMaterial.Text = config.LarguraPadraoDoMaterialMm.ToString("0.##", PtBr);
            txtLimitePlaca.Text = config.LimiteDePlacaMm.ToString("0.##", PtBr);
            txtTolerancia.Text = config.ToleranciaDeConsumoPercentual.ToString("0.##", PtBr);
            txtAncoragem.Text = config.AncoragemMm.ToString("0.##", PtBr);
            // The count is clamped to 1..200, the same range LerParametrosDeConsumo accepts: a
            // stored 0 shows 1 and 350 shows 200.
            txtTentativasEncaixe.Text = Math.Max(1, Math.Min(200, config.TentativasDoEncaixe))
                .ToString(CultureInfo.InvariantCulture);
            chkPorFacaPadrao.IsChecked = config.EncaixePorFacaPadrao;
            chkSoMapaDeCortePadrao.IsChecked = config.SoMapaDeCortePadrao;
        }

        /// <param name="erro">Mensagem explicando o problema, ou null.</param>
        private bool LerParametrosDeConsumo(out double largura, out double limite, out double tolerancia, out double ancoragem, out string erro)
        {
            // Outputs get values first so every early return leaves them assigned; checks run in
            // screen order and stop at the first error.
            limite = tolerancia = ancoragem = 0;
            erro = null;
            // Width and plate limit must be positive, tolerance must be 0..100 inclusive, and
            // anchoring 0..1000 inclusive.
            if (!Numero(txtLarguraMaterial.Text, out largura) || largura <= 0)
            {
                erro = "Consumo: informe a largura do material em mm (ex.: 1380).";
                return false;
            }
            if (!Numero(txtLimitePlaca.Text, out limite) || limite <= 0)
            {
                erro = "Consumo: informe o limite de placa em mm (ex.: 4500).";
                return false;
            }
            if (!Numero(txtTolerancia.Text, out tolerancia) || tolerancia < 0 || tolerancia > 100)
            {
                erro = "Consumo: a tolerância deve ser um percentual entre 0 e 100 (ex.: 3).";
                return false;
            }
            if (!Numero(txtAncoragem.Text, out ancoragem) || ancoragem < 0 || ancoragem > 1000)
            {
                erro = "Consumo: informe a ancoragem em mm, em cada ponta da placa (ex.: 25; 0 = sem ancoragem).";
                return false;
            }
            // The attempts count is checked here but not returned; Salvar parses the same text
            // again with the same style and culture.
            if (!int.TryParse((txtTentativasEncaixe.Text ?? "").Trim(), System.Globalization.NumberStyles.Integer,
                    PtBr, out int tentativas) || tentativas < 1 || tentativas > 200)
            {
                erro = "Consumo: as tentativas do encaixe devem ser um número de 1 a 200 (ex.: 10).";
                return false;
            }
            return true;
        }

        private void Consumo_Changed(object sender, RoutedEventArgs e)
        {
            // Events raised while controls are being filled arrive before _configuracaoCarregada
            // is true, so they are ignored.
            if (_configuracaoCarregada) _alterado = true;
        }

        private static bool Numero(string texto, out double valor)
        {
            // NumberStyles.Float allows a sign, a comma decimal and an exponent but no thousands
            // separator: "1380,5" gives 1380.5, while "1.380" is rejected.
            return double.TryParse((texto ?? "").Trim(), System.Globalization.NumberStyles.Float, PtBr, out valor);
        }

        private void btnMateriais_Click(object sender, RoutedEventArgs e)
        {
            // Opens the materials window owned by this one, with a service built on the same
            // working directory.
            NavegadorDeJanelas.Abrir(new FrmMateriais(new MateriaisService(_diretorio)), this);
        }

        private void Consumo_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_configuracaoCarregada) _alterado = true;
        }

        // ===================== Subpasta Designada a cada desenho ====================

        private System.Windows.Controls.ComboBox[] CombosDesignados => new[]
        {
            cmbSubpastaModelagem, cmbSubpastaCortes, cmbSubpastaMapas, cmbSubpastaRelatorios
        };

        /// <summary>
        /// Stored designations in the order of CombosDesignados (modelling, cuts, maps, reports);
        /// AplicarDesignadas writes them back in that order.
        /// </summary>
        private static string[] DesignadasDe(ConfiguracaoCompartilhadaDeProjetosModel config)
            => new[]
            {
                config.SubpastaDeModelagem, config.SubpastaDeCortes,
                config.SubpastaDeMapas, config.SubpastaDeRelatorios
            };

        /// <summary>
        /// The root entry is stored as null.
        /// </summary>
        private void AplicarDesignadas(ConfiguracaoCompartilhadaDeProjetosModel config)
        {
            config.SubpastaDeModelagem = SubpastaDesignada(cmbSubpastaModelagem);
            config.SubpastaDeCortes = SubpastaDesignada(cmbSubpastaCortes);
            config.SubpastaDeMapas = SubpastaDesignada(cmbSubpastaMapas);
            config.SubpastaDeRelatorios = SubpastaDesignada(cmbSubpastaRelatorios);
        }

        /// <summary>Recarrega as subpastas disponiveis e escolhe a pretendida (ou "a mesma que
        /// estava antes", uma vez que os combos perdem a selecao ao trocar o ItemsSource).</summary>
        private void AtualizarCombosDesignados(string[] desejadas)
        {
            var combos = CombosDesignados;
            // Returns without changes while any combo is still null.
            if (combos.Any(c => c == null))
            {
                return;
            }
            // The options start with the root entry, followed by the subfolders in list order.
            var opcoes = new List<string> { RaizDoProjeto };
            opcoes.AddRange(_subpastas);

            _preenchendoCombos = true;
            try
            {
                for (int i = 0; i < combos.Length; i++)
                {
                    // A null or missing entry in desejadas keeps the name the combo already shows.
                    string desejada = (desejadas != null && i < desejadas.Length ? desejadas[i] : null)
                        ?? combos[i].SelectedItem as string;
                    // Each combo gets its own copy of the options list.
                    combos[i].ItemsSource = opcoes.ToList();
                    combos[i].SelectedItem = Escolher(opcoes, desejada);
                }
            }
            finally
            {
                _preenchendoCombos = false;
            }
        }

        /// <summary>
        /// Returns the option that MesmoNome matches, so SelectedItem is an actual item of the
        /// combo; with no match it returns the root entry.
        /// </summary>
        private static string Escolher(List<string> opcoes, string desejada)
            => opcoes.FirstOrDefault(o => ValidacaoDeNomes.MesmoNome(o, desejada)) ?? RaizDoProjeto;

        private static string SubpastaDesignada(System.Windows.Controls.ComboBox combo)
        {
            var escolhida = combo.SelectedItem as string;
            // Empty or root maps to null; any other choice is stored as the subfolder name.
            return string.IsNullOrEmpty(escolhida) || escolhida == RaizDoProjeto ? null : escolhida;
        }

        private void cmbSubpastaDesignada_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Ignored during a rebuild or before loading has finished.
            if (!_preenchendoCombos && _configuracaoCarregada) _alterado = true;
        }

        // ===================== Desenho principal (matriz/gabarito) ====================

        private void MostrarRegraDoDesenho(string regra)
        {
            // Suppresses RegraDoDesenho_TextChanged so filling the rule is not an edit; the
            // example is refreshed explicitly afterwards because that handler was skipped.
            _preenchendoRegra = true;
            try
            {
                // A blank stored rule shows the default rule.
                txtRegraDoDesenho.Text = string.IsNullOrWhiteSpace(regra)
                    ? "{Modelo}_EscalaPreparada"
                    : regra;
            }
            finally
            {
                _preenchendoRegra = false;
            }
            AtualizarExemploDoDesenho();
        }

        private void RegraDoDesenho_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_preenchendoRegra) return;
            if (_configuracaoCarregada) _alterado = true;
            AtualizarExemploDoDesenho();
        }

        /// <summary>Mostra na hora — com dados de exemplo — o nome que o desenho principal
        /// teria, e o erro de digitação, se houver.</summary>
        private void AtualizarExemploDoDesenho()
        {
            // Returns while the label field is still null.
            if (lblExemploDoDesenho == null) return;
            string regra = txtRegraDoDesenho.Text;
            if (!DesenhoPrincipal.ValidarRegra(regra, out string erro))
            {
                // An invalid rule shows the validator's message in red, without its "Desenho
                // principal: " prefix, and no example.
                lblExemploDoDesenho.Text = "⚠ " + erro.Replace("Desenho principal: ", "");
                lblExemploDoDesenho.Foreground = System.Windows.Media.Brushes.Firebrick;
                return;
            }
            // Fixed sample project used only to render the preview; the model name is also passed
            // on its own as "AJ1".
            var projeto = new Projeto { Modelo = "AJ1", Cliente = "Cliente X", Colecao = "Verao 2027", Descricao = "Tenis casual" };
            lblExemploDoDesenho.Text = "Ex.: " + DesenhoPrincipal.NomeEsperado(regra, "AJ1", projeto)
                + "  (modelo AJ1, cliente \"Cliente X\", coleção \"Verao 2027\"). "
                + "Marque/renomeie o desenho de cada modelo em Projetos → \"Desenho principal...\".";
            lblExemploDoDesenho.Foreground = System.Windows.SystemColors.ControlTextBrush;
        }

        private void cmbCampoDoDesenho_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!(cmbCampoDoDesenho.SelectedItem is string escolhido)) return;
            // Maps the chosen display value back to its key, which is the text inserted into the
            // rule.
            string codigo = DesenhoPrincipal.Campos.FirstOrDefault(c => c.Value == escolhido).Key;
            if (string.IsNullOrEmpty(codigo)) return;
            int posicao = txtRegraDoDesenho.CaretIndex;
            // Inserts at the caret, clamped to the text length; setting Text raises
            // RegraDoDesenho_TextChanged, which marks the edit and refreshes the example. Example:
            // text "AB", caret 1 and key "K" give "AKB" with the caret at 2.
            txtRegraDoDesenho.Text = (txtRegraDoDesenho.Text ?? "").Insert(Math.Min(posicao, (txtRegraDoDesenho.Text ?? "").Length), codigo);
            txtRegraDoDesenho.CaretIndex = posicao + codigo.Length;
            txtRegraDoDesenho.Focus();
            // Clearing the selection lets the same field be chosen again; the SelectionChanged
            // this raises returns at the first check because nothing is selected.
            cmbCampoDoDesenho.SelectedIndex = -1;
        }

        private void btnRegraPadraoDoDesenho_Click(object sender, RoutedEventArgs e)
        {
            // Setting the text goes through RegraDoDesenho_TextChanged, so once loaded this counts
            // as an edit.
            txtRegraDoDesenho.Text = "{Modelo}_EscalaPreparada";
        }

        // ====================== Pastas da Produção (máquinas de corte) ======================

        private TextBox _txtRaizDaProducao;
        /// <summary>
        /// Text box for each production function, keyed by FuncaoDaProducao.Chave; filled once in
        /// the constructor and read by MostrarProducao and LerProducaoDaTela.
        /// </summary>
        private readonly Dictionary<string, TextBox> _camposDaProducao = new Dictionary<string, TextBox>();

        private void MontarCamposDaProducao()
        {
            // The root row comes first and has no browse button.
            _txtRaizDaProducao = AdicionarLinhaDaProducao("Pasta da Produção",
                "Dentro do diretório de trabalho, ao lado de Projetos (ex.: Producao)", aceitaPastaExterna: false);

            // One row per function, in the order Funcoes returns them.
            foreach (FuncaoDaProducao funcao in ConfiguracaoDaProducao.Funcoes())
            {
                _camposDaProducao[funcao.Chave] = AdicionarLinhaDaProducao(funcao.Rotulo, funcao.Ajuda,
                    funcao.AceitaPastaExterna);
            }
        }

        /// <param name="aceitaPastaExterna">Mostra um botão para escolher a pasta, que pode ficar
        /// fora do diretório de trabalho.</param>
        private TextBox AdicionarLinhaDaProducao(string rotulo, string ajuda, bool aceitaPastaExterna)
        {
            // Each call appends a grid row: the label goes in column 0, the text box in column 1,
            // and the optional browse button in column 2.
            gridProducao.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
            int linha = gridProducao.RowDefinitions.Count - 1;

            var label = new System.Windows.Controls.TextBlock
            {
                Text = rotulo + ":",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 4),
                ToolTip = ajuda
            };
            System.Windows.Controls.Grid.SetRow(label, linha);
            gridProducao.Children.Add(label);

            var txt = new TextBox
            {
                Margin = new Thickness(0, 0, 0, 4),
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = ajuda
            };
            // Typing goes through ProducaoAlterada, which marks the edit once loaded and refreshes
            // the preview.
            txt.TextChanged += (s, e) => ProducaoAlterada();
            System.Windows.Controls.Grid.SetRow(txt, linha);
            System.Windows.Controls.Grid.SetColumn(txt, 1);
            gridProducao.Children.Add(txt);

            if (aceitaPastaExterna)
            {
                var procurar = new System.Windows.Controls.Button
                {
                    Content = "...",
                    Width = 28,
                    Margin = new Thickness(4, 0, 0, 4),
                    ToolTip = "Escolher a pasta (pode ser fora do diretório de trabalho, na rede)"
                };
                procurar.Click += (s, e) =>
                {
                    string raiz = RaizDaProducaoNaTela();
                    string atual = null;
                    try
                    {
                        // The dialog starts at the current value: a rooted path as typed, a
                        // relative path resolved against the production root, or no start folder
                        // when the root is unknown.
                        atual = Path.IsPathRooted(txt.Text ?? "")
                            ? txt.Text
                            : raiz != null ? PastasDaProducao.Resolver(raiz, txt.Text) : null;
                    }
                    catch (ArgumentException)
                    {
                        // caminho invalido: o dialogo abre sem pasta inicial
                    }
                    string escolhida = EscolherPasta(atual, rotulo + " - escolher a pasta");
                    if (escolhida == null)
                    {
                        return;
                    }
                    // Dentro da pasta da Produção, grava relativo; fora, grava o caminho como foi escolhido.
                    if (raiz != null && ConfiguracaoDaProducao.Dentro(escolhida, raiz))
                    {
                        // Example: root D:\Trab\Producao and choice D:\Trab\Producao\Mapas\Laser
                        // store "Mapas\Laser"; trimming the root's trailing separator makes the +1
                        // skip exactly one separator.
                        escolhida = Path.GetFullPath(escolhida)
                            .Substring(Path.GetFullPath(raiz).TrimEnd('\\').Length + 1);
                    }
                    // Setting the text raises TextChanged, so the choice counts as an edit.
                    txt.Text = escolhida;
                };
                System.Windows.Controls.Grid.SetRow(procurar, linha);
                System.Windows.Controls.Grid.SetColumn(procurar, 2);
                gridProducao.Children.Add(procurar);
            }

            return txt;
        }

        /// <summary>Caminho COMPLETO da Produção no diretório atual; null se o diretório ou a
        /// pasta da Produção ainda nao deram um caminho valido.</summary>
        private string RaizDaProducaoNaTela()
        {
            try
            {
                string diretorio = _diretorio?.ObterCaminho();
                string raiz = ConfiguracaoDaProducao.Limpar(_txtRaizDaProducao?.Text);
                // Example: working directory D:\Trab and root "Producao" give D:\Trab\Producao; a
                // blank or rooted root gives null, and so does any exception while reading or
                // combining.
                if (string.IsNullOrWhiteSpace(diretorio) || string.IsNullOrWhiteSpace(raiz)
                    || Path.IsPathRooted(raiz))
                {
                    return null;
                }
                return Path.Combine(diretorio, raiz);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void MostrarProducao(ConfiguracaoDaProducao config)
        {
            // Null means defaults.
            config = config ?? new ConfiguracaoDaProducao();
            // Filling from code does not set _alterado; the preview is refreshed once afterwards.
            _preenchendoProducao = true;
            try
            {
                _txtRaizDaProducao.Text = config.Raiz;
                foreach (FuncaoDaProducao funcao in ConfiguracaoDaProducao.Funcoes())
                {
                    _camposDaProducao[funcao.Chave].Text = funcao.Ler(config);
                }
                // Selects the item whose Tag equals CortadosPor, or the first item when none
                // matches.
                cmbCortadosPor.SelectedItem = cmbCortadosPor.Items.OfType<System.Windows.Controls.ComboBoxItem>()
                    .FirstOrDefault(i => (i.Tag as string) == config.CortadosPor) ?? cmbCortadosPor.Items[0];
            }
            finally
            {
                _preenchendoProducao = false;
            }
            AtualizarPreviaDaProducao();
        }

        private ConfiguracaoDaProducao LerProducaoDaTela()
        {
            // Each value is normalised with Limpar; the result is a new model built from the
            // controls, separate from _producaoLida.
            var config = new ConfiguracaoDaProducao
            {
                Raiz = ConfiguracaoDaProducao.Limpar(_txtRaizDaProducao.Text)
            };
            foreach (FuncaoDaProducao funcao in ConfiguracaoDaProducao.Funcoes())
            {
                funcao.Gravar(config, ConfiguracaoDaProducao.Limpar(_camposDaProducao[funcao.Chave].Text));
            }
            // No selection, or an item without a string Tag, falls back to "Mes".
            config.CortadosPor = (cmbCortadosPor.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "Mes";
            return config;
        }

        private bool ValidarProducao(ConfiguracaoDaProducao config, out string erro)
        {
            // Checks stop at the first failure: first the root, then each function path, then the
            // combined folder set.
            if (!ConfiguracaoDaProducao.ValidarRaiz(config.Raiz, out erro)) return false;
            foreach (FuncaoDaProducao funcao in ConfiguracaoDaProducao.Funcoes())
            {
                if (!ConfiguracaoDaProducao.ValidarCaminho(funcao, funcao.Ler(config), out erro)) return false;
            }
            // Conjunto de pastas que nao podem se misturar.
            string diretorio = _diretorio.ObterCaminho();
            // Without a working directory the combined check is skipped and the settings count as
            // valid.
            if (string.IsNullOrWhiteSpace(diretorio)) return true;
            var pastas = new PastasDaProducao(diretorio, config);
            return ConfiguracaoDaProducao.ValidarConjunto(pastas.Caminhos(), out erro);
        }

        /// <summary>Produção como foi lida ou gravada por último; as mudanças de pasta são
        /// medidas contra ela.</summary>
        private ConfiguracaoDaProducao _producaoLida;
        private bool _preenchendoProducao;

        /// <summary>
        /// Shared handler for every production text box and for cmbCortadosPor.
        /// </summary>
        private void ProducaoAlterada()
        {
            if (_preenchendoProducao)
            {
                return;
            }
            if (_configuracaoCarregada)
            {
                _alterado = true;
            }
            AtualizarPreviaDaProducao();
        }

        private void cmbCortadosPor_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ProducaoAlterada();
        }

        private void AtualizarPreviaDaProducao()
        {
            // Returns while either field is still null, as happens when change events arrive
            // before MontarCamposDaProducao has built the rows.
            if (_txtRaizDaProducao == null || txtPreviaProducao == null)
            {
                return;
            }
            ConfiguracaoDaProducao config = LerProducaoDaTela();
            // An invalid configuration shows only its first error in place of the preview.
            if (!ValidarProducao(config, out string erro))
            {
                txtPreviaProducao.Text = "⚠ " + erro;
                return;
            }
            // Period segment for the cut folders: "Ano" adds the four-digit year, "Nenhum" adds
            // nothing, and any other value, "Mes" included, adds year and month as yyyy-MM.
            string complemento = config.CortadosPor == "Ano" ? "\\" + DateTime.Now.ToString("yyyy")
                : config.CortadosPor == "Nenhum" ? ""
                : "\\" + DateTime.Now.ToString("yyyy-MM");

            var linhas = new List<string>
            {
                "[Diretório de trabalho]\\" + config.Raiz + "\\"
            };
            var foraDoDiretorio = new List<string>();
            foreach (FuncaoDaProducao funcao in ConfiguracaoDaProducao.Funcoes())
            {
                string raiz = funcao.Ler(config);
                // CortadosPor percorre os de corte (mapas E os DXF).
                bool comPeriodo = funcao.Chave == "MapasCortados" || funcao.Chave == "CortesCortados";
                // Only the two cut folders get the period; the DXF one also shows the literal text
                // \Laser|Mesa after it.
                string periodo = comPeriodo
                    ? complemento + (funcao.Chave == "CortesCortados" ? "\\Laser|Mesa" : "")
                    : "";
                bool foraDaRaiz = false;
                // A path with invalid characters counts as inside the root rather than breaking
                // the preview.
                try { foraDaRaiz = Path.IsPathRooted(raiz); } catch (ArgumentException) { }
                if (foraDaRaiz)
                {
                    // Rooted paths are collected separately and listed after the folders under the
                    // root. The width -42 here, and -40 after the two-space indent below, make
                    // both kinds of line end at column 42, so the arrows line up.
                    foraDoDiretorio.Add($"{raiz + "\\",-42} ← {funcao.Rotulo} (fora do diretório)");
                }
                else
                {
                    // Example with CortadosPor "Mes": a cut-maps path "Mapas" shows as "  Mapas\"
                    // plus the year-month and a trailing separator, padded, then the arrow and the
                    // label.
                    linhas.Add($"  {raiz + periodo + "\\",-40} ← {funcao.Rotulo}");
                }
            }
            linhas.AddRange(foraDoDiretorio);
            txtPreviaProducao.Text = string.Join("\n", linhas);
        }

        private void btnPadraoProducao_Click(object sender, RoutedEventArgs e)
        {
            // MostrarProducao suppresses change marking, so the edit is flagged here.
            MostrarProducao(new ConfiguracaoDaProducao());
            if (_configuracaoCarregada) _alterado = true;
        }

        // ============================= Status ==============================

        private void lstStatus_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (lstStatus.SelectedItem is string item)
            {
                txtStatus.Text = item;
            }
        }

        private void btnAdicionarStatus_Click(object sender, RoutedEventArgs e)
        {
            // Status names use their own validator.
            Adicionar(_status, lstStatus, txtStatus, ValidacaoDeNomes.ValidarStatus, "status");
        }

        private void btnAtualizarStatus_Click(object sender, RoutedEventArgs e)
        {
            Atualizar(_status, lstStatus, txtStatus, ValidacaoDeNomes.ValidarStatus, "status");
        }

        private void btnRemoverStatus_Click(object sender, RoutedEventArgs e)
        {
            // At least one status must remain; with a single status left, removal is refused.
            Remover(_status, lstStatus, txtStatus, "status", minimo: 1);
        }

        private void btnSubirStatus_Click(object sender, RoutedEventArgs e) => Mover(_status, lstStatus, -1);
        private void btnDescerStatus_Click(object sender, RoutedEventArgs e) => Mover(_status, lstStatus, +1);

        // ============================ Comportamentos ============================

        private delegate bool Validador(string valor, out string erro);

        /// <summary>
        /// Trims the text, validates it, and rejects a name that MesmoNome already finds in the
        /// list; otherwise appends it, selects and scrolls to it, and clears the box.
        /// </summary>
        private void Adicionar(ObservableCollection<string> lista, System.Windows.Controls.ListBox lst,
            TextBox txt, Validador validar, string rotulo)
        {
            string valor = txt.Text?.Trim();
            if (!validar(valor, out string erro))
            {
                Avisar(erro);
                return;
            }
            if (lista.Any(x => ValidacaoDeNomes.MesmoNome(x, valor)))
            {
                Avisar($"\"{valor}\" já está na lista.");
                return;
            }
            lista.Add(valor);
            lst.SelectedItem = valor;
            lst.ScrollIntoView(valor);
            txt.Text = "";
            _alterado = true;
        }

        private void Atualizar(ObservableCollection<string> lista, System.Windows.Controls.ListBox lst,
            TextBox txt, Validador validar, string rotulo)
        {
            // Replaces the selected entry in place and keeps its position; the duplicate check
            // skips the entry itself, so saving the same name again is allowed.
            int indice = lst.SelectedIndex;
            if (indice < 0)
            {
                Avisar($"Selecione um(a) {rotulo} da lista para atualizar.", MessageBoxImage.Information);
                return;
            }
            string valor = txt.Text?.Trim();
            if (!validar(valor, out string erro))
            {
                Avisar(erro);
                return;
            }
            for (int i = 0; i < lista.Count; i++)
            {
                if (i != indice && ValidacaoDeNomes.MesmoNome(lista[i], valor))
                {
                    Avisar($"\"{valor}\" já está na lista.");
                    return;
                }
            }
            // Assigning by index raises a Replace change; for subfolders this rebuilds the combos.
            lista[indice] = valor;
            lst.SelectedIndex = indice;
            _alterado = true;
        }

        private void Remover(ObservableCollection<string> lista, System.Windows.Controls.ListBox lst,
            TextBox txt, string rotulo, int minimo)
        {
            int indice = lst.SelectedIndex;
            if (indice < 0)
            {
                Avisar($"Selecione um(a) {rotulo} da lista para remover.", MessageBoxImage.Information);
                return;
            }
            // The list never drops below minimo items.
            if (lista.Count <= minimo)
            {
                Avisar($"A lista precisa ter pelo menos {minimo} {rotulo}.");
                return;
            }
            lista.RemoveAt(indice);
            txt.Text = "";
            if (lista.Count > 0)
            {
                // Selects the item that took the removed one's place, or the new last item when
                // the last one was removed.
                lst.SelectedIndex = Math.Min(indice, lista.Count - 1);
            }
            _alterado = true;
        }

        private void Mover(ObservableCollection<string> lista, System.Windows.Controls.ListBox lst, int deslocamento)
        {
            int indice = lst.SelectedIndex;
            int novo = indice + deslocamento;
            // Out-of-range moves, such as moving the first item up, do nothing and do not mark an
            // edit.
            if (indice < 0 || novo < 0 || novo >= lista.Count)
            {
                return;
            }
            lista.Move(indice, novo);
            lst.SelectedIndex = novo;
            _alterado = true;
        }

        private void Avisar(string mensagem, MessageBoxImage icone = MessageBoxImage.Warning)
        {
            Mensagem.Show(this, mensagem, "BridaRix", MessageBoxButton.OK, icone);
        }

        // ============================== Salvar =============================

        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            // A normal save; only the conflict dialog asks for a forced one.
            Salvar(forcar: false);
        }

        /// <param name="mudancasConfirmadas">O aviso sobre arquivos que vao mudar de pasta só sai
        /// uma vez — se na segunda tentativa (por outra pessoa ter alterado) a gente repetisse e o
        /// usuário dissesse não, as pastas novas ficariam criadas e a gravação não vinha.</param>
        private bool Salvar(bool forcar, bool mudancasConfirmadas = false)
        {
            // With nothing loaded there is nothing to save.
            if (!_configuracaoCarregada)
            {
                return false;
            }

            // Produção é validada antes de gravar
            ConfiguracaoDaProducao producao = LerProducaoDaTela();
            // Validation order: production first, then the naming rule, then the consumption
            // fields after the move confirmation; each failure switches to the relevant tab and
            // shows the message.
            if (!ValidarProducao(producao, out string erroProducao))
            {
                tabListas.SelectedItem = tabProducao;
                Avisar(erroProducao);
                return false;
            }
            if (!DesenhoPrincipal.ValidarRegra(txtRegraDoDesenho.Text, out string erroRegra))
            {
                // Switches to the first tab.
                tabListas.SelectedIndex = 0;
                Avisar(erroRegra);
                return false;
            }

            // Mudança de pasta = arquivos MOVIDOS. A diferença é medida contra o que está GRAVADO.
            ConfiguracaoDaProducao aplicada = (_producaoLida ?? new ConfiguracaoDaProducao()).Copia();
            // aplicada is the baseline from the last read or save; mudancas lists every folder
            // that differs, and only the ones that hold files trigger the warning.
            string diretorioDeTrabalho = _diretorio.ObterCaminho();
            List<ReorganizacaoDaProducao.MudancaDePasta> mudancas =
                ReorganizacaoDaProducao.Comparar(diretorioDeTrabalho, aplicada, producao);
            var comArquivos = mudancas.Where(m => m.Arquivos > 0).ToList();
            if (comArquivos.Count > 0 && !mudancasConfirmadas)
            {
                tabListas.SelectedItem = tabProducao;
                // The warning lists at most 12 folders.
                string resumo = string.Join("\n", comArquivos.Take(12).Select(m =>
                    $"  • {m.Rotulo}: {m.Arquivos} arquivo(s)\n      de  {m.De}\n      para {m.Para}"));
                if (Mensagem.Show(this,
                        "Estas pastas da Produção já têm arquivos e vão mudar de lugar:\n\n" + resumo +
                        "\n\nOs arquivos serão MOVIDOS para as pastas novas e os mapas passam a apontar para lá. " +
                        "Feche nos outros PCs (e na máquina de corte) os arquivos dessas pastas antes de continuar.\n\n" +
                        "Atenção: as etiquetas QR já impressas continuam com o caminho antigo." +
                        "\n\nContinuar?",
                        "BridaRix - Pastas da Produção", MessageBoxButton.YesNo, MessageBoxImage.Warning)
                    != MessageBoxResult.Yes)
                {
                    return false;
                }
                // Marks the move as accepted, so a forced retry after a conflict does not ask
                // again.
                mudancasConfirmadas = true;
            }

            if (!LerParametrosDeConsumo(out double largura, out double limite,
                    out double tolerancia, out double ancoragem, out string erroConsumo))
            {
                tabListas.SelectedItem = tabConsumo;
                Avisar(erroConsumo);
                return false;
            }
            // Reuses the read model, so fields this window does not show keep their stored values.
            var config = _configLida ?? new ConfiguracaoCompartilhadaDeProjetosModel();
            config.Subpastas = _subpastas.ToList();
            config.Status = _status.ToList();
            AplicarDesignadas(config);
            config.LarguraPadraoDoMaterialMm = largura;
            config.LimiteDePlacaMm = limite;
            config.ToleranciaDeConsumoPercentual = tolerancia;
            config.AncoragemMm = ancoragem;
            // Parses the text LerParametrosDeConsumo already accepted, with the same style and
            // culture.
            config.TentativasDoEncaixe = int.Parse(txtTentativasEncaixe.Text.Trim(),
                System.Globalization.NumberStyles.Integer, PtBr);
            config.EncaixePorFacaPadrao = chkPorFacaPadrao.IsChecked == true;
            config.SoMapaDeCortePadrao = chkSoMapaDeCortePadrao.IsChecked == true;
            config.Producao = producao;
            config.RegraDoDesenhoPrincipal = txtRegraDoDesenho.Text.Trim();
            try
            {
                // The returned stamp replaces the read one, so a later save from this window is
                // compared against its own write.
                _carimboDaLeitura = _diretorio.SalvarConfiguracaoCompartilhada(config, _carimboDaLeitura, forcar);
                _alterado = false;
                // The saved production becomes the baseline for the next comparison.
                _producaoLida = producao.Copia();
                MostrarUltimaAlteracao(config);

                // Os arquivos só são movidos depois de a configuração ser gravada.
                string resultadoDaReorganizacao = "";
                // Every differing folder is passed on, including folders without files; the
                // message shows at most 30 result lines.
                if (mudancas.Count > 0)
                {
                    System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                    try
                    {
                        List<string> resumo = ReorganizacaoDaProducao.Aplicar(diretorioDeTrabalho, aplicada, producao, mudancas);
                        if (resumo.Count > 0)
                        {
                            resultadoDaReorganizacao = "\n\nPastas da Produção:\n" + string.Join("\n", resumo.Take(30));
                        }
                    }
                    catch (Exception erroMover)
                    {
                        // A failed move does not undo the save; the message asks the user to
                        // finish the move by hand.
                        resultadoDaReorganizacao = "\n\n⚠ Os arquivos da Produção não foram todos movidos: " + erroMover.Message
                            + "\nMova o que faltou à mão para as pastas novas.";
                    }
                    finally
                    {
                        System.Windows.Input.Mouse.OverrideCursor = null;
                    }
                }
                // Estrutura das pastas da Produção; falhas aqui não impedem a gravação.
                try
                {
                    // Creates the production folder structure; any exception here is ignored and
                    // the save still stands.
                    new PastasDaProducao(diretorioDeTrabalho, producao).GarantirEstrutura();
                }
                catch
                {
                }
                Mensagem.Show(this, "Configurações salvas." + resultadoDaReorganizacao, "BridaRix",
                    MessageBoxButton.OK, resultadoDaReorganizacao.Contains("⚠")
                        ? MessageBoxImage.Warning : MessageBoxImage.Information);
                return true;
            }
            catch (ConflitoDeGravacaoException conflito)
            {
                // The stored configuration changed after this window's stamp. Yes retries with
                // forcar true and keeps mudancasConfirmadas; No reloads everything and drops the
                // local edits; Cancel returns to editing.
                string quem = string.IsNullOrEmpty(conflito.AlteradoPor) ? "outra pessoa" : conflito.AlteradoPor;
                string quando = string.IsNullOrEmpty(conflito.AlteradoEm) ? "" : " em " + conflito.AlteradoEm;
                MessageBoxResult cmd = Mensagem.Show(this,
                    "Estas configurações foram alteradas por " + quem + quando + ", depois que esta janela foi aberta." +
                    "\n\nSim - salvar mesmo assim (as alterações da outra pessoa serão perdidas)" +
                    "\nNão - recarregar a versão atual (as suas alterações serão perdidas)" +
                    "\nCancelar - voltar à edição",
                    "BridaRix - Conflito", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                if (cmd == MessageBoxResult.Yes)
                {
                    return Salvar(forcar: true, mudancasConfirmadas: mudancasConfirmadas);
                }
                if (cmd == MessageBoxResult.No)
                {
                    AtualizarTela();
                }
                return false;
            }
            catch (Exception erro)
            {
                Mensagem.Erro(this, "Não foi possível salvar.", erro);
                return false;
            }
        }

        private void btnRestaurarPadroes_Click(object sender, RoutedEventArgs e)
        {
            var resposta = Mensagem.Show(this,
                "Voltar Subpastas, Status, Produção e Consumo para os padrões?\n(Só é gravado quando você clicar em \"Salvar\".)",
                "BridaRix", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (resposta != MessageBoxResult.Yes)
            {
                return;
            }
            // Only the screen is reset; nothing is written until Salvar. Subfolders are filled
            // before the designations so the default names are already among the combo options.
            Preencher(_subpastas, ConfiguracaoCompartilhadaDeProjetosModel.SubpastasPadrao());
            Preencher(_status, ConfiguracaoCompartilhadaDeProjetosModel.StatusPadrao());
            MostrarParametrosDeConsumo(new ConfiguracaoCompartilhadaDeProjetosModel());
            MostrarProducao(new ConfiguracaoDaProducao());
            MostrarRegraDoDesenho("{Modelo}_EscalaPreparada");
            var padroes = new ConfiguracaoCompartilhadaDeProjetosModel();
            AtualizarCombosDesignados(DesignadasDe(padroes));
            txtSubpasta.Text = "";
            txtStatus.Text = "";
            // Marked as edited even though the values are defaults, so leaving without saving asks
            // first.
            _alterado = true;
        }

        private void btnSair_Click(object sender, RoutedEventArgs e)
        {
            // Closing goes through Window_Closing, which may cancel it.
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Cancels closing when the user cancels or when the save fails.
            if (!ConfirmarDescartarAlteracoes())
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Returns true when it is fine to go on: there are no pending edits, Yes was chosen and
        /// the save succeeded, or No was chosen and the edits are discarded; Cancel or a failed
        /// save returns false.
        /// </summary>
        private bool ConfirmarDescartarAlteracoes()
        {
            if (!_alterado)
            {
                return true;
            }
            MessageBoxResult resposta = Mensagem.Show(this,
                "Há alterações não salvas nas configurações. Salvar antes de continuar?",
                "BridaRix", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (resposta == MessageBoxResult.Yes)
            {
                return Salvar(forcar: false);
            }
            if (resposta == MessageBoxResult.No)
            {
                // Cleared so a later check does not ask again about the same edits.
                _alterado = false;
                return true;
            }
            return false;
        }

        /// <summary>Janela WinForms "dona" da janela Win32, só para o FolderBrowserDialog ficar modal.</summary>
        private sealed class JanelaWin32 : WinForms.IWin32Window
        {
            public JanelaWin32(IntPtr handle)
            {
                Handle = handle;
            }
            public IntPtr Handle { get; }
        }
    }
}
