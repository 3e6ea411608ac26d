/*
 * Edits the marking configuration in a window: progression ranges with their number limits and
 * active flag, the CMYK color of each number from 14 to 47 in the fixed "Padrão" scheme, and
 * custom pique schemes that each hold their own number-to-code list, number-to-color list and
 * position count. The constructor reads the current configuration from the service, and CarregarDe
 * copies it into the collections and dictionaries bound to the lists and combos. Edits made
 * through the buttons stay in that in-memory state, with the shown rows and the backing scheme
 * objects kept in step, until Salvar writes everything back through the service. Choosing a scheme
 * in the combo rebuilds the detail list and switches which controls are enabled. A flag keeps
 * programmatic changes of the position count from being handled as user edits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BridaRix.Application.Interfaces;
using BridaRix.Domain;

namespace BridaRix
{
    public partial class FrmConfiguracoesMarcacao : Window
    {
        /// <summary>
        /// Source of the saved configuration and of the default values; Salvar and Restaurar also
        /// go through it.
        /// </summary>
        private readonly IConfiguracoesDeNomeacaoService _configuracoes;
        private readonly TelveLin.ICorelAutomationService _corelAutomation;

        public FrmConfiguracoesMarcacao(Corel.Interop.VGCore.Application app, IConfiguracoesDeNomeacaoService configuracoes)
        {
            // Must run before CarregarDe, because loading assigns ItemsSource and text on controls
            // that InitializeComponent creates.
            InitializeComponent();
            TelveLin.LimitadorDeJanela.PrenderNaAreaDoCorel(this);
            _configuracoes = configuracoes ?? throw new ArgumentNullException(nameof(configuracoes));
            // O diálogo de cor nativo do Corel é aberto pela automação do mesmo Corel.
            _corelAutomation = new TelveLin.CorelAutomationService(app);

            // Runs last, after the service field is set, because CarregarCoresDoPadrao also calls
            // the service for the default colors.
            CarregarDe(_configuracoes.Obter());
        }

        /// <summary>
        /// Upper limit, in characters, shared by range names and scheme names.
        /// </summary>
        private const int TamanhoMaximoDeCampo = 40;

        /// <summary>
        /// Rows of the range list; after loading, add, update and remove work only on this
        /// collection.
        /// </summary>
        private ObservableCollection<LinhaFaixaDeProgressao> _faixasDeProgressao;
        /// <summary>
        /// Rows of the detail list for the scheme selected right now; CarregarListaDeDetalhes
        /// replaces it each time the scheme changes.
        /// </summary>
        private ObservableCollection<LinhaDetalheDeProgressao> _numeracaoCores;
        /// <summary>
        /// Colors of the "Padrão" scheme by number; after CarregarCoresDoPadrao it holds exactly
        /// the 34 keys 14 to 47, and it is what Salvar writes as NumeracaoCores.
        /// </summary>
        private Dictionary<int, string> _coresDoPadrao;
        /// <summary>
        /// A new list, but it holds the same EsquemaDePiques objects that came in the loaded
        /// configuration, so renames and code or color edits change those objects directly.
        /// </summary>
        private List<EsquemaDePiques> _esquemasDePiquesCustomizados;
        /// <summary>
        /// Source of the scheme combo: "Padrão" first, then the custom names; new, rename and
        /// delete keep it in step with _esquemasDePiquesCustomizados.
        /// </summary>
        private ObservableCollection<string> _nomesDosEsquemasDePiques;
        /// <summary>
        /// True only while AtualizarPainelDeQuantidadeDePosicoes sets the position combo, so its
        /// SelectionChanged handler does not write that value back into a scheme.
        /// </summary>
        private bool _atualizandoQuantidadeDePosicoesProgramaticamente;

        /// <summary>
        /// Rebuilds all editing state from one configuration; the constructor calls it with the
        /// saved values and btnRestaurarPadroes_Click with the defaults.
        /// </summary>
        private void CarregarDe(ConfiguracoesDeNomeacaoModel config)
        {
            _faixasDeProgressao = ConstruirColecaoFaixasDeProgressao(config.FaixasDeProgressao, config.FaixasDeProgressaoAtivas);
            lstFaixasDeProgressao.ItemsSource = _faixasDeProgressao;

            CarregarCoresDoPadrao(config.NumeracaoCores);

            // A null scheme list from the configuration becomes an empty one, so the later lookups
            // never run on null.
            _esquemasDePiquesCustomizados = new List<EsquemaDePiques>(config.EsquemasDePiques ?? new List<EsquemaDePiques>());
            _nomesDosEsquemasDePiques = new ObservableCollection<string> { "Padrão" };
            foreach (var esquema in _esquemasDePiquesCustomizados)
            {
                // Schemes with no name are kept in the custom list but get no entry in the combo,
                // so they cannot be selected.
                if (esquema != null && !string.IsNullOrEmpty(esquema.Nome))
                {
                    _nomesDosEsquemasDePiques.Add(esquema.Nome);
                }
            }
            cmbEsquemaDePiques.ItemsSource = _nomesDosEsquemasDePiques;

            // A saved active scheme that is empty or no longer in the name list falls back to
            // "Padrão".
            string esquemaAtivo = !string.IsNullOrEmpty(config.EsquemaDePiquesAtivo) && _nomesDosEsquemasDePiques.Contains(config.EsquemaDePiquesAtivo)
                ? config.EsquemaDePiquesAtivo
                : "Padrão";

            // Filled directly here, so the detail list does not depend on the combo raising
            // SelectionChanged when SelectedItem is assigned below.
            CarregarListaDeDetalhes(esquemaAtivo);
            cmbEsquemaDePiques.SelectedItem = esquemaAtivo;

            LimparCamposDeEdicao();
        }

        #region Faixas de Progressão

        /// <summary>
        /// Clears the range form and the detail form together; used after loading and after a range
        /// is removed.
        /// </summary>
        private void LimparCamposDeEdicao()
        {
            txtFaixaNome.Text = "";
            txtFaixaMin.Text = "";
            txtFaixaMax.Text = "";
            LimparFormularioDeProgressao();
        }

        /// <summary>
        /// Clears only the detail form, leaving the selected rows in the lists as they are.
        /// </summary>
        private void LimparFormularioDeProgressao()
        {
            cmbNumeroProgressao.SelectedItem = null;
            txtNumeracaoCmyk.Text = "";
            txtNumeracaoCodigo.Text = "";
        }

        /// <summary>
        /// Builds one row per named range, marked active when its name is in the active list.
        /// Example: catalog "A", "B" and active ["B", "X"] gives A inactive and B active; "X" is
        /// ignored because no range has that name.
        /// </summary>
        private ObservableCollection<LinhaFaixaDeProgressao> ConstruirColecaoFaixasDeProgressao(List<FaixaDeProgressao> catalogo, List<string> ativas)
        {
            // HashSet uses its default comparer here, so an active name must match the range name
            // with the same letter case.
            var conjuntoDeAtivas = new HashSet<string>(ativas ?? new List<string>());
            var colecao = new ObservableCollection<LinhaFaixaDeProgressao>();
            // A null catalog falls back to FaixaDeProgressao.Todas.
            foreach (var faixa in catalogo ?? FaixaDeProgressao.Todas)
            {
                if (faixa == null || string.IsNullOrEmpty(faixa.Nome)) continue;
                colecao.Add(new LinhaFaixaDeProgressao
                {
                    Nome = faixa.Nome,
                    NumeroMin = faixa.NumeroMin,
                    NumeroMax = faixa.NumeroMax,
                    Ativa = conjuntoDeAtivas.Contains(faixa.Nome)
                });
            }
            return colecao;
        }

        private void lstFaixasDeProgressao_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selecionada = lstFaixasDeProgressao.SelectedItem as LinhaFaixaDeProgressao;
            // Losing the selection, for example after a removal, leaves the form fields as they
            // were.
            if (selecionada == null) return;

            txtFaixaNome.Text = selecionada.Nome;
            txtFaixaMin.Text = selecionada.NumeroMin.ToString();
            txtFaixaMax.Text = selecionada.NumeroMax.ToString();
        }

        private void btnAdicionarFaixa_Click(object sender, RoutedEventArgs e)
        {
            string nome; int min, max; string erro;
            // Null as the current name means no row is excluded from the duplicate-name check.
            if (!ValidarCamposDeFaixa(null, out nome, out min, out max, out erro))
            {
                Mensagem.Show(this, erro, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // New ranges start active; the form is then cleared and focus goes back to the name
            // box for the next entry.
            _faixasDeProgressao.Add(new LinhaFaixaDeProgressao { Nome = nome, NumeroMin = min, NumeroMax = max, Ativa = true });
            txtFaixaNome.Text = "";
            txtFaixaMin.Text = "";
            txtFaixaMax.Text = "";
            txtFaixaNome.Focus();
        }

        private void btnAtualizarFaixa_Click(object sender, RoutedEventArgs e)
        {
            var selecionada = lstFaixasDeProgressao.SelectedItem as LinhaFaixaDeProgressao;
            if (selecionada == null)
            {
                Mensagem.Show(this, "Selecione uma faixa da lista pra atualizar.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string nome; int min, max; string erro;
            // The selected row's own name is passed so that keeping the name, or changing only its
            // letter case, is not reported as a duplicate.
            if (!ValidarCamposDeFaixa(selecionada.Nome, out nome, out min, out max, out erro))
            {
                Mensagem.Show(this, erro, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            selecionada.Nome = nome;
            selecionada.NumeroMin = min;
            selecionada.NumeroMax = max;
            // Redraws the list so the edited row shows its new name and limits.
            lstFaixasDeProgressao.Items.Refresh();
        }

        private void btnRemoverFaixa_Click(object sender, RoutedEventArgs e)
        {
            var selecionada = lstFaixasDeProgressao.SelectedItem as LinhaFaixaDeProgressao;
            if (selecionada == null)
            {
                Mensagem.Show(this, "Selecione uma faixa da lista pra remover.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var resposta = Mensagem.Show(this, $"Remover a faixa \"{selecionada.Nome}\"? Isso não desfaz marcas já desenhadas no documento, só remove a configuração.",
                "BridaRix", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (resposta != MessageBoxResult.Yes) return;

            // Only the row leaves the collection; the change reaches the configuration at the next
            // Salvar.
            _faixasDeProgressao.Remove(selecionada);
            LimparCamposDeEdicao();
        }

        /// <summary>
        /// Reads and checks the range form in this order: name present, name length, both numbers
        /// parse, numbers within 14..47, min not above max, name not used by another row. Min equal
        /// to max is accepted. Example: min 20 and max 10 passes the range check and fails with the
        /// min-above-max message.
        /// </summary>
        private bool ValidarCamposDeFaixa(string nomeAtualSeEditando, out string nome, out int min, out int max, out string erro)
        {
            // Trim runs before the empty and length checks, so a name of only spaces counts as
            // empty.
            nome = txtFaixaNome.Text?.Trim();
            // The out parameters are given values first because every early return must leave them
            // assigned.
            min = 0; max = 0; erro = null;

            if (string.IsNullOrEmpty(nome)) { erro = "Informe o nome da faixa."; return false; }
            if (nome.Length > TamanhoMaximoDeCampo) { erro = $"O nome não pode ter mais de {TamanhoMaximoDeCampo} caracteres (tem {nome.Length})."; return false; }

            if (!int.TryParse(txtFaixaMin.Text?.Trim(), out min)) { erro = "Informe um número mínimo válido."; return false; }
            if (!int.TryParse(txtFaixaMax.Text?.Trim(), out max)) { erro = "Informe um número máximo válido."; return false; }

            if (min < 14 || max > 47) { erro = $"Os números devem estar entre {14} e {47}."; return false; }
            if (min > max) { erro = "O número mínimo não pode ser maior que o número máximo."; return false; }

            // The trimmed name is copied into a local so the lambda below compares against it and
            // not against the out parameter.
            string nomeDigitado = nome;
            // Names are compared ignoring case, so "Curta" and "curta" count as the same range.
            bool jaExiste = _faixasDeProgressao.Any(f => !string.Equals(f.Nome, nomeAtualSeEditando, StringComparison.OrdinalIgnoreCase)
                && string.Equals(f.Nome, nomeDigitado, StringComparison.OrdinalIgnoreCase));
            if (jaExiste) { erro = $"Já existe uma faixa chamada \"{nome}\"."; return false; }

            return true;
        }

        #endregion

        #region Detalhes da Progressão (numeração + cor CMYK + esquema de piques)

        private void CarregarCoresDoPadrao(List<NumeracaoCorConfig> origemCores)
        {
            // Cada número de 14 a 47 sempre recebe uma cor: a salva na configuração, senão a dos valores
            // padrão, senão "0,0,0,0".
            var padraoFixoSalvo = (origemCores ?? new List<NumeracaoCorConfig>())
                .Where(c => c != null)
                .GroupBy(c => c.Numeracao)
                .ToDictionary(g => g.Key, g => g.First().CorCmyk);
            // Fallback colors come from the service's default values, grouped the same way as the
            // saved ones.
            var padraoFixoCanonico = (_configuracoes.ObterValoresPadrao().NumeracaoCores ?? new List<NumeracaoCorConfig>())
                .Where(c => c != null)
                .GroupBy(c => c.Numeracao)
                .ToDictionary(g => g.Key, g => g.First().CorCmyk);

            _coresDoPadrao = new Dictionary<int, string>();
            for (int n = 14; n <= 47; n++)
            {
                // A saved entry with an empty color counts as missing, so the default color or
                // "0,0,0,0" is used for that number. Saved numbers outside 14..47 never enter the
                // dictionary, so Salvar drops them.
                if (padraoFixoSalvo.ContainsKey(n) && !string.IsNullOrEmpty(padraoFixoSalvo[n]))
                    _coresDoPadrao[n] = padraoFixoSalvo[n];
                else if (padraoFixoCanonico.ContainsKey(n) && !string.IsNullOrEmpty(padraoFixoCanonico[n]))
                    _coresDoPadrao[n] = padraoFixoCanonico[n];
                else
                    _coresDoPadrao[n] = "0,0,0,0";
            }
        }

        /// <summary>
        /// Rebuilds the detail rows for one scheme and then updates control enabling, the position
        /// panel and the detail form.
        /// </summary>
        private void CarregarListaDeDetalhes(string nomeEsquema)
        {
            _numeracaoCores = new ObservableCollection<LinhaDetalheDeProgressao>();

            // "Padrão" always shows the 34 numbers 14..47, with colors from _coresDoPadrao and
            // codes from ResolverCodigoDoEsquema.
            if (nomeEsquema == "Padrão")
            {
                for (int n = 14; n <= 47; n++)
                {
                    _numeracaoCores.Add(new LinhaDetalheDeProgressao
                    {
                        Numeracao = n,
                        CorCmyk = _coresDoPadrao[n],
                        Codigo = ResolverCodigoDoEsquema(nomeEsquema, n)
                    });
                }
            }
            else
            {
                // A name with no matching scheme gives an empty list and the default count of 6
                // positions.
                var esquema = _esquemasDePiquesCustomizados?.FirstOrDefault(es => es != null && es.Nome == nomeEsquema);
                var codigosDoEsquema = esquema?.Codigos ?? new List<NumeracaoCodigoConfig>();
                int quantidadeDoEsquema = esquema?.QuantidadeDePosicoes ?? 6;
                // Only codes valid for the scheme's position count are shown, sorted by number;
                // entries that fail the check get no row.
                foreach (var c in codigosDoEsquema.Where(c => c != null && CodigoDePiques.CodigoValido(c.Codigo, quantidadeDoEsquema)).OrderBy(c => c.Numeracao))
                {
                    // A number with no stored color in this scheme is shown as "0,0,0,0".
                    string corCmyk = ObterCorDoEsquemaCustomizado(esquema, c.Numeracao);
                    _numeracaoCores.Add(new LinhaDetalheDeProgressao
                    {
                        Numeracao = c.Numeracao,
                        CorCmyk = corCmyk,
                        Codigo = c.Codigo
                    });
                }
            }
            lstNumeracaoCores.ItemsSource = _numeracaoCores;
            AtualizarHabilitacaoDeEdicaoDeCodigo(nomeEsquema);
            AtualizarPainelDeQuantidadeDePosicoes(nomeEsquema);
            LimparFormularioDeProgressao();
        }

        /// <summary>
        /// Shows the position count of the given scheme and decides whether it may be changed: only
        /// for a custom scheme that has no codes yet.
        /// </summary>
        private void AtualizarPainelDeQuantidadeDePosicoes(string nomeEsquema)
        {
            bool ehPadrao = nomeEsquema == "Padrão";
            var esquema = ehPadrao ? null : _esquemasDePiquesCustomizados?.FirstOrDefault(es => es != null && es.Nome == nomeEsquema);
            // "Padrão", a scheme that is not found, and a scheme with no stored count all show 6
            // positions.
            int quantidade = ehPadrao ? 6 : (esquema?.QuantidadeDePosicoes ?? 6);

            // Assigning SelectedItem raises SelectionChanged; the flag makes that handler return
            // early, and the finally block clears it even if an assignment throws.
            _atualizandoQuantidadeDePosicoesProgramaticamente = true;
            try
            {
                // The value is a boxed int, so the combo selects it only if its items are int
                // values.
                cmbQuantidadePosicoes.SelectedItem = quantidade;
                cmbQuantidadePosicoes.IsEnabled = !ehPadrao && (esquema == null || esquema.Codigos == null || esquema.Codigos.Count == 0);
            }
            finally
            {
                _atualizandoQuantidadeDePosicoesProgramaticamente = false;
            }

            AtualizarAvisoDeCapacidade(quantidade);
        }

        private void AtualizarAvisoDeCapacidade(int quantidade)
        {
            // 34 is the count of numbers from 14 to 47; the warning turns dark red when the
            // capacity for this position count is below that.
            int capacidade = CodigoDePiques.CapacidadeMaxima(quantidade);
            int totalDePadroes = 34;

            if (capacidade >= totalDePadroes)
            {
                txtAvisoCapacidade.Text = $"Com {quantidade} posições: até {capacidade} números com código único - cobre a escala padrão inteira (14 a 47, {totalDePadroes} números).";
                txtAvisoCapacidade.Foreground = System.Windows.Media.Brushes.DimGray;
            }
            else
            {
                txtAvisoCapacidade.Text = $"Atenção: com {quantidade} posições, só é possível ter até {capacidade} números com código único - não cobre a escala padrão inteira (14 a 47, {totalDePadroes} números). Ao atingir essa capacidade, novas Progressões não poderão mais ser adicionadas a este esquema.";
                txtAvisoCapacidade.Foreground = System.Windows.Media.Brushes.DarkRed;
            }
        }

        private void cmbQuantidadePosicoes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores changes made by AtualizarPainelDeQuantidadeDePosicoes; a null or non-int
            // selection is also ignored.
            if (_atualizandoQuantidadeDePosicoesProgramaticamente) return;
            if (!(cmbQuantidadePosicoes.SelectedItem is int novaQuantidade)) return;

            string nomeEsquema = cmbEsquemaDePiques.SelectedItem as string;
            var esquema = _esquemasDePiquesCustomizados?.FirstOrDefault(es => es != null && es.Nome == nomeEsquema);
            // Written straight into the scheme object; with "Padrão" selected no scheme is found
            // and only the warning text changes.
            if (esquema != null) esquema.QuantidadeDePosicoes = novaQuantidade;

            AtualizarAvisoDeCapacidade(novaQuantidade);
        }

        /// <summary>
        /// Position count of the selected scheme, with 6 for "Padrão", for no selection and for a
        /// scheme with no stored count.
        /// </summary>
        private int ObterQuantidadeDePosicoesDoEsquemaSelecionado()
        {
            string nomeEsquema = cmbEsquemaDePiques.SelectedItem as string;
            if (string.IsNullOrEmpty(nomeEsquema) || nomeEsquema == "Padrão") return 6;
            var esquema = _esquemasDePiquesCustomizados?.FirstOrDefault(es => es != null && es.Nome == nomeEsquema);
            return esquema?.QuantidadeDePosicoes ?? 6;
        }

        /// <summary>
        /// The scheme name is not used; the code depends only on the number, and a null from
        /// CodigoDePiques becomes six '-' characters.
        /// </summary>
        private string ResolverCodigoDoEsquema(string nomeEsquema, int numeracao)
        {
            return CodigoDePiques.ObterCodigoVisual(numeracao) ?? new string('-', 6);
        }

        /// <summary>
        /// "Padrão" keeps its numbers and codes fixed: number, code, row add/remove and scheme
        /// rename/delete are disabled there, while the color box and row update stay available.
        /// </summary>
        private void AtualizarHabilitacaoDeEdicaoDeCodigo(string nomeEsquema)
        {
            bool ehPadrao = nomeEsquema == "Padrão";
            cmbNumeroProgressao.IsEnabled = !ehPadrao;
            txtNumeracaoCodigo.IsEnabled = !ehPadrao;
            btnCodigoPique.IsEnabled = !ehPadrao;
            btnCodigoPlato.IsEnabled = !ehPadrao;
            btnCodigoApagar.IsEnabled = !ehPadrao;
            btnAdicionarProgressao.IsEnabled = !ehPadrao;
            btnRemoverProgressao.IsEnabled = !ehPadrao;
            btnRenomearEsquemaDePiques.IsEnabled = !ehPadrao;
            btnExcluirEsquemaDePiques.IsEnabled = !ehPadrao;
        }

        private void cmbEsquemaDePiques_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, such as while the combo's items are being replaced, loads
            // "Padrão".
            string nomeSelecionado = cmbEsquemaDePiques.SelectedItem as string ?? "Padrão";
            CarregarListaDeDetalhes(nomeSelecionado);
        }

        private void btnNovoEsquemaDePiques_Click(object sender, RoutedEventArgs e)
        {
            string nome = FrmEntradaDeTexto.Mostrar(this, "Novo Esquema de Piques", "Nome do novo esquema:", "");
            // A null result is handled as a cancelled prompt and ends without a message.
            if (nome == null) return;
            nome = nome.Trim();
            if (string.IsNullOrEmpty(nome))
            {
                Mensagem.Show(this, "Informe um nome pro esquema.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!ValidarNomeDeEsquema(nome, out string erroNome))
            {
                Mensagem.Show(this, erroNome, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Checked against the combo names, so "Padrão" is also rejected, ignoring case.
            if (_nomesDosEsquemasDePiques.Any(n => string.Equals(n, nome, StringComparison.OrdinalIgnoreCase)))
            {
                Mensagem.Show(this, $"Já existe um esquema chamado \"{nome}\".", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The scheme starts with an empty code list, so its position count can still be
            // changed after it is selected.
            var esquemaNovo = new EsquemaDePiques { Nome = nome, Codigos = new List<NumeracaoCodigoConfig>() };
            _esquemasDePiquesCustomizados.Add(esquemaNovo);
            _nomesDosEsquemasDePiques.Add(nome);
            // Selecting the new name raises SelectionChanged, which loads its empty detail list
            // and enables the editing controls.
            cmbEsquemaDePiques.SelectedItem = nome;
        }

        private void btnRenomearEsquemaDePiques_Click(object sender, RoutedEventArgs e)
        {
            string nomeAtual = cmbEsquemaDePiques.SelectedItem as string;
            if (string.IsNullOrEmpty(nomeAtual) || nomeAtual == "Padrão")
            {
                Mensagem.Show(this, "O esquema \"Padrão\" não pode ser renomeado.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string novoNome = FrmEntradaDeTexto.Mostrar(this, "Renomear Esquema de Piques", "Novo nome:", nomeAtual);
            if (novoNome == null) return;
            novoNome = novoNome.Trim();
            if (string.IsNullOrEmpty(novoNome))
            {
                Mensagem.Show(this, "Informe um nome pro esquema.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!ValidarNomeDeEsquema(novoNome, out string erroNome))
            {
                Mensagem.Show(this, erroNome, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A change of letter case only, such as "abc" to "ABC", skips the duplicate check; any
            // other new name must not match an existing one, ignoring case.
            if (!string.Equals(novoNome, nomeAtual, StringComparison.OrdinalIgnoreCase) && _nomesDosEsquemasDePiques.Any(n => string.Equals(n, novoNome, StringComparison.OrdinalIgnoreCase)))
            {
                Mensagem.Show(this, $"Já existe um esquema chamado \"{novoNome}\".", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The scheme lookup uses exact, case-sensitive names, matching how names are stored.
            var esquema = _esquemasDePiquesCustomizados.FirstOrDefault(es => es != null && es.Nome == nomeAtual);
            if (esquema != null) esquema.Nome = novoNome;

            int indice = _nomesDosEsquemasDePiques.IndexOf(nomeAtual);
            // The combo entry is replaced in place, which drops it from the selection, so it is
            // selected again below to reload the detail list.
            if (indice >= 0) _nomesDosEsquemasDePiques[indice] = novoNome;
            cmbEsquemaDePiques.SelectedItem = novoNome;
        }

        private void btnExcluirEsquemaDePiques_Click(object sender, RoutedEventArgs e)
        {
            string nome = cmbEsquemaDePiques.SelectedItem as string;
            if (string.IsNullOrEmpty(nome) || nome == "Padrão")
            {
                Mensagem.Show(this, "O esquema \"Padrão\" não pode ser excluído.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var resposta = Mensagem.Show(this, $"Excluir o esquema \"{nome}\"? Isso não desfaz marcas já desenhadas no documento, só remove a configuração.",
                "BridaRix", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (resposta != MessageBoxResult.Yes) return;

            // The scheme and its name are removed from both lists; selecting "Padrão" afterwards
            // reloads the fixed list.
            var esquema = _esquemasDePiquesCustomizados.FirstOrDefault(es => es != null && es.Nome == nome);
            if (esquema != null) _esquemasDePiquesCustomizados.Remove(esquema);

            _nomesDosEsquemasDePiques.Remove(nome);
            cmbEsquemaDePiques.SelectedItem = "Padrão";
        }

        /// <summary>
        /// Callers trim the name and reject an empty one before calling, so only the underscore and
        /// the length limit are checked here.
        /// </summary>
        private bool ValidarNomeDeEsquema(string valor, out string mensagemErro)
        {
            if (valor.Contains("_"))
            {
                mensagemErro = "Remova o \"_\" (sublinhado) do nome do esquema.";
                return false;
            }
            if (valor.Length > TamanhoMaximoDeCampo)
            {
                mensagemErro = $"O nome não pode ter mais de {TamanhoMaximoDeCampo} caracteres (tem {valor.Length}).";
                return false;
            }
            mensagemErro = null;
            return true;
        }

        /// <summary>
        /// Copies the selected row into the detail form; losing the selection leaves the form as it
        /// was.
        /// </summary>
        private void lstNumeracaoCores_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selecionada = lstNumeracaoCores.SelectedItem as LinhaDetalheDeProgressao;
            if (selecionada != null)
            {
                cmbNumeroProgressao.SelectedItem = selecionada.Numeracao;
                txtNumeracaoCmyk.Text = selecionada.CorCmyk;
                txtNumeracaoCodigo.Text = selecionada.Codigo;
            }
        }

        private void btnCorNumeracao_Click(object sender, RoutedEventArgs e)
        {
            // The button sits inside a row of the detail list, so its DataContext is that row.
            var botao = sender as Button;
            var linha = botao?.DataContext as LinhaDetalheDeProgressao;
            if (linha == null) return;

            try
            {
                // EnsureHandle creates the window handle if it does not exist yet, so the native
                // dialog always gets an owner window.
                int hwndDono = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle().ToInt32();
                string corEscolhida = _corelAutomation.EscolherCorViaDialogoNativo(hwndDono);
                // Null means no color was chosen and nothing changes.
                if (corEscolhida == null) return;

                linha.CorCmyk = corEscolhida;

                string esquemaSelecionado = cmbEsquemaDePiques.SelectedItem as string ?? "Padrão";
                // The color goes to the store behind the current scheme: the "Padrão" dictionary
                // or the custom scheme's color list.
                if (esquemaSelecionado == "Padrão")
                    _coresDoPadrao[linha.Numeracao] = corEscolhida;
                else
                    AplicarCorNoEsquemaCustomizado(esquemaSelecionado, linha.Numeracao, corEscolhida);

                lstNumeracaoCores.Items.Refresh();
                // Keeps the form in step when the changed row is also the selected one.
                if (lstNumeracaoCores.SelectedItem == linha) txtNumeracaoCmyk.Text = corEscolhida;
            }
            catch (Exception ex)
            {
                Mensagem.Erro(this, "Não foi possível escolher a cor.", ex);
            }
        }

        /// <summary>
        /// Only fills the color box; nothing is stored until Adicionar or Atualizar is clicked.
        /// </summary>
        private void btnBuscarCorProgressao_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int hwndDono = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle().ToInt32();
                string corEscolhida = _corelAutomation.EscolherCorViaDialogoNativo(hwndDono);
                if (corEscolhida == null) return;
                txtNumeracaoCmyk.Text = corEscolhida;
            }
            catch (Exception ex)
            {
                Mensagem.Erro(this, "Não foi possível escolher a cor.", ex);
            }
        }

        /// <summary>
        /// Accepts exactly four comma-separated integers from 0 to 100, with spaces around each
        /// part allowed. Example: "30, 0, 30, 0" passes; "30,0,30" (three parts) and "30,0,30,101"
        /// fail.
        /// </summary>
        private bool ValidarCmyk(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return false;
            var partes = valor.Split(',');
            if (partes.Length != 4) return false;
            foreach (var parte in partes)
            {
                if (!int.TryParse(parte.Trim(), out int n)) return false;
                if (n < 0 || n > 100) return false;
            }
            return true;
        }

        private void btnCodigoPique_Click(object sender, RoutedEventArgs e)
        {
            InserirCaractereNoCodigo('^');
        }

        private void btnCodigoPlato_Click(object sender, RoutedEventArgs e)
        {
            InserirCaractereNoCodigo('-');
        }

        /// <summary>
        /// Appends one code character, ignoring the press once the code already has as many
        /// characters as the scheme has positions. Example: with 6 positions, "^^-^-" becomes
        /// "^^-^-^" and further presses change nothing.
        /// </summary>
        private void InserirCaractereNoCodigo(char caractere)
        {
            string atual = txtNumeracaoCodigo.Text ?? "";
            int quantidade = ObterQuantidadeDePosicoesDoEsquemaSelecionado();
            if (atual.Length >= quantidade) return;
            txtNumeracaoCodigo.Text = atual + caractere;
        }

        /// <summary>
        /// Removes the last character; an empty code stays empty.
        /// </summary>
        private void btnCodigoApagar_Click(object sender, RoutedEventArgs e)
        {
            string atual = txtNumeracaoCodigo.Text ?? "";
            if (atual.Length == 0) return;
            txtNumeracaoCodigo.Text = atual.Substring(0, atual.Length - 1);
        }

        /// <summary>
        /// Adds one number to the selected custom scheme. Checks, in order: a custom scheme is
        /// selected, a number is chosen, the number is not yet in the list, capacity is not
        /// reached, the CMYK is valid, the code is valid, then a duplicate-code confirmation.
        /// </summary>
        private void btnAdicionarProgressao_Click(object sender, RoutedEventArgs e)
        {
            string nomeEsquema = cmbEsquemaDePiques.SelectedItem as string;
            if (string.IsNullOrEmpty(nomeEsquema) || nomeEsquema == "Padrão")
            {
                Mensagem.Show(this,
                    "O esquema \"Padrão\" é calculado automaticamente e não aceita Progressões adicionadas manualmente - crie um novo esquema (botão \"Novo...\") pra montar sua própria lista.",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!(cmbNumeroProgressao.SelectedItem is int numeracao))
            {
                Mensagem.Show(this, "Escolha o número da Progressão.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_numeracaoCores.Any(l => l.Numeracao == numeracao))
            {
                Mensagem.Show(this,
                    $"O número {numeracao} já faz parte deste esquema - selecione a linha na lista e use \"Atualizar\" pra alterá-la, ou \"Remover\" pra excluí-la antes de recriar.",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int quantidadeDePosicoes = ObterQuantidadeDePosicoesDoEsquemaSelecionado();
            int capacidade = CodigoDePiques.CapacidadeMaxima(quantidadeDePosicoes);
            // Example: with three rows shown and a capacity of 3 for the current position count,
            // adding a fourth is refused.
            if (_numeracaoCores.Count >= capacidade)
            {
                Mensagem.Show(this,
                    $"Este esquema tem {quantidadeDePosicoes} posições, suportando no máximo {capacidade} números com código distinto - limite já atingido. Aumente a quantidade de posições (só possível com o esquema vazio) ou remova uma Progressão existente antes de adicionar outra.",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ValidarCmyk(txtNumeracaoCmyk.Text))
            {
                Mensagem.Show(this, "CMYK inválido. Use o formato c,m,y,k com 4 números de 0 a 100 (ex.: 30,0,30,0).",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string codigo = txtNumeracaoCodigo.Text ?? "";
            if (!CodigoDePiques.CodigoValido(codigo, quantidadeDePosicoes))
            {
                Mensagem.Show(this, $"Monte um código com exatamente {quantidadeDePosicoes} caracteres usando os botões \"^\"/\"-\" ao lado do campo Código.",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!ConfirmarCodigoDuplicado(numeracao, codigo))
                return;

            // Color and code are stored in the scheme object before the row is created, so the
            // list and the scheme stay in step.
            string cmyk = txtNumeracaoCmyk.Text.Trim();
            AplicarCorNoEsquemaCustomizado(nomeEsquema, numeracao, cmyk);
            AplicarCodigoNoEsquemaCustomizado(nomeEsquema, numeracao, codigo);

            var linhaNova = new LinhaDetalheDeProgressao { Numeracao = numeracao, CorCmyk = cmyk, Codigo = codigo };
            // Finds the first row with a larger number to keep the list sorted. Example: rows 14,
            // 20, 30 and new number 25 give position 2, between 20 and 30.
            int posicao = 0;
            while (posicao < _numeracaoCores.Count && _numeracaoCores[posicao].Numeracao < numeracao) posicao++;
            _numeracaoCores.Insert(posicao, linhaNova);

            // With at least one row present, the position count is now locked.
            AtualizarPainelDeQuantidadeDePosicoes(nomeEsquema);
            LimparFormularioDeProgressao();
            lstNumeracaoCores.SelectedItem = linhaNova;
        }

        /// <summary>
        /// Updates the selected row; its number comes from the row, not from the number combo.
        /// </summary>
        private void btnAtualizarProgressao_Click(object sender, RoutedEventArgs e)
        {
            var selecionada = lstNumeracaoCores.SelectedItem as LinhaDetalheDeProgressao;
            if (selecionada == null)
            {
                Mensagem.Show(this, "Selecione uma linha da lista pra atualizar.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!ValidarCmyk(txtNumeracaoCmyk.Text))
            {
                Mensagem.Show(this, "CMYK inválido. Use o formato c,m,y,k com 4 números de 0 a 100 (ex.: 30,0,30,0).",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            string cmyk = txtNumeracaoCmyk.Text.Trim();
            selecionada.CorCmyk = cmyk;

            string nomeEsquema = cmbEsquemaDePiques.SelectedItem as string ?? "Padrão";
            // For "Padrão" only the color changes, stored in the dictionary that Salvar writes.
            if (nomeEsquema == "Padrão")
            {
                _coresDoPadrao[selecionada.Numeracao] = cmyk;
            }
            else
            {
                AplicarCorNoEsquemaCustomizado(nomeEsquema, selecionada.Numeracao, cmyk);

                // For a custom scheme the code is also checked against the scheme's position count
                // and confirmed if another number already uses it.
                int quantidadeDePosicoes = ObterQuantidadeDePosicoesDoEsquemaSelecionado();
                string codigo = txtNumeracaoCodigo.Text ?? "";
                if (!CodigoDePiques.CodigoValido(codigo, quantidadeDePosicoes))
                {
                    Mensagem.Show(this, $"Monte um código com exatamente {quantidadeDePosicoes} caracteres usando os botões \"^\"/\"-\" ao lado do campo Código.",
                        "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (!ConfirmarCodigoDuplicado(selecionada.Numeracao, codigo))
                    return;
                selecionada.Codigo = codigo;
                AplicarCodigoNoEsquemaCustomizado(nomeEsquema, selecionada.Numeracao, codigo);
            }

            lstNumeracaoCores.Items.Refresh();
        }

        private void btnRemoverProgressao_Click(object sender, RoutedEventArgs e)
        {
            var selecionada = lstNumeracaoCores.SelectedItem as LinhaDetalheDeProgressao;
            if (selecionada == null)
            {
                Mensagem.Show(this, "Selecione uma linha da lista pra remover.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string nomeEsquema = cmbEsquemaDePiques.SelectedItem as string;
            if (string.IsNullOrEmpty(nomeEsquema) || nomeEsquema == "Padrão")
            {
                Mensagem.Show(this, "O esquema \"Padrão\" tem as 34 linhas fixas e não aceita remoção.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var resposta = Mensagem.Show(this,
                $"Remover a Progressão do número {selecionada.Numeracao} deste esquema? Esse número passa a usar o código e a cor de \"{"Padrão"}\" automaticamente ao desenhar a marca.",
                "BridaRix", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (resposta != MessageBoxResult.Yes) return;

            // Both the code and the color for this number leave the scheme object, not just the
            // shown row.
            RemoverCodigoDoEsquemaCustomizado(nomeEsquema, selecionada.Numeracao);
            RemoverCorDoEsquemaCustomizado(nomeEsquema, selecionada.Numeracao);

            _numeracaoCores.Remove(selecionada);
            // Emptying the scheme unlocks its position count again.
            AtualizarPainelDeQuantidadeDePosicoes(nomeEsquema);
            LimparFormularioDeProgressao();
        }

        /// <summary>
        /// Returns true when no other number in the shown list uses the same code (exact
        /// comparison) or when the user accepts the duplicate; the row's own number is excluded so
        /// keeping its code is not a duplicate.
        /// </summary>
        private bool ConfirmarCodigoDuplicado(int numeracao, string codigo)
        {
            bool codigoJaUsado = _numeracaoCores.Any(l => l.Numeracao != numeracao && l.Codigo == codigo);
            if (!codigoJaUsado)
                return true;

            var resposta = Mensagem.Show(this,
                $"O código \"{codigo}\" já está em uso por outro número neste esquema - as marcas desses números ficariam iguais. Salvar mesmo assim?",
                "BridaRix", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            return resposta == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Sets the code for a number in the named scheme, replacing an existing entry or adding
        /// one; creates the list if it is null and does nothing when the scheme is not found.
        /// </summary>
        private void AplicarCodigoNoEsquemaCustomizado(string nomeEsquema, int numeracao, string codigo)
        {
            var esquema = _esquemasDePiquesCustomizados?.FirstOrDefault(es => es != null && es.Nome == nomeEsquema);
            if (esquema == null) return;

            if (esquema.Codigos == null) esquema.Codigos = new List<NumeracaoCodigoConfig>();
            var codigoConfig = esquema.Codigos.FirstOrDefault(c => c != null && c.Numeracao == numeracao);
            if (codigoConfig != null)
                codigoConfig.Codigo = codigo;
            else
                esquema.Codigos.Add(new NumeracaoCodigoConfig { Numeracao = numeracao, Codigo = codigo });
        }

        /// <summary>
        /// Removes the code entry for a number; a missing scheme, list or entry leaves everything
        /// unchanged.
        /// </summary>
        private void RemoverCodigoDoEsquemaCustomizado(string nomeEsquema, int numeracao)
        {
            var esquema = _esquemasDePiquesCustomizados?.FirstOrDefault(es => es != null && es.Nome == nomeEsquema);
            var codigoConfig = esquema?.Codigos?.FirstOrDefault(c => c != null && c.Numeracao == numeracao);
            if (codigoConfig != null) esquema.Codigos.Remove(codigoConfig);
        }

        /// <summary>
        /// Same replace-or-add pattern as for codes, applied to the scheme's color list.
        /// </summary>
        private void AplicarCorNoEsquemaCustomizado(string nomeEsquema, int numeracao, string cmyk)
        {
            var esquema = _esquemasDePiquesCustomizados?.FirstOrDefault(es => es != null && es.Nome == nomeEsquema);
            if (esquema == null) return;

            if (esquema.Cores == null) esquema.Cores = new List<NumeracaoCorConfig>();
            var cor = esquema.Cores.FirstOrDefault(c => c != null && c.Numeracao == numeracao);
            if (cor != null)
                cor.CorCmyk = cmyk;
            else
                esquema.Cores.Add(new NumeracaoCorConfig { Numeracao = numeracao, CorCmyk = cmyk });
        }

        /// <summary>
        /// Removes the color entry for a number; a missing scheme, list or entry leaves everything
        /// unchanged.
        /// </summary>
        private void RemoverCorDoEsquemaCustomizado(string nomeEsquema, int numeracao)
        {
            var esquema = _esquemasDePiquesCustomizados?.FirstOrDefault(es => es != null && es.Nome == nomeEsquema);
            var cor = esquema?.Cores?.FirstOrDefault(c => c != null && c.Numeracao == numeracao);
            if (cor != null) esquema.Cores.Remove(cor);
        }

        /// <summary>
        /// A null scheme, a missing entry or an empty color all give "0,0,0,0".
        /// </summary>
        private string ObterCorDoEsquemaCustomizado(EsquemaDePiques esquema, int numeracao)
        {
            var cor = esquema?.Cores?.FirstOrDefault(c => c != null && c.Numeracao == numeracao);
            if (string.IsNullOrEmpty(cor?.CorCmyk))
            {
                return "0,0,0,0";
            }
            return cor.CorCmyk;
        }

        #endregion

        #region Salvar / Restaurar / Sair

        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            // Starts from a fresh read of the configuration, so the properties this window does
            // not edit are written back with their current values.
            var config = _configuracoes.Obter();
            config.FaixasDeProgressao = _faixasDeProgressao.Select(f => new FaixaDeProgressao
            {
                Nome = f.Nome,
                NumeroMin = f.NumeroMin,
                NumeroMax = f.NumeroMax
            }).ToList();
            // Active names are taken from the rows' flags, so a removed range also leaves the
            // active list.
            config.FaixasDeProgressaoAtivas = _faixasDeProgressao.Where(f => f.Ativa).Select(f => f.Nome).ToList();

            // Saved sorted by number, one entry for each of the 34 numbers.
            config.NumeracaoCores = _coresDoPadrao
                .Select(par => new NumeracaoCorConfig { Numeracao = par.Key, CorCmyk = par.Value })
                .OrderBy(c => c.Numeracao)
                .ToList();

            // A new list holding the same scheme objects edited in this window.
            config.EsquemasDePiques = _esquemasDePiquesCustomizados.ToList();
            // The scheme selected when saving becomes the active one.
            config.EsquemaDePiquesAtivo = cmbEsquemaDePiques.SelectedItem as string ?? "Padrão";

            try
            {
                _configuracoes.Salvar(config);
                Mensagem.Show(this, "Configuração salva.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // On failure the window stays open with the edits still in memory, so saving can
                // be tried again.
                Mensagem.Erro(this, "Não foi possível salvar a configuração.", ex, null, "BridaRix");
            }
        }

        private void btnRestaurarPadroes_Click(object sender, RoutedEventArgs e)
        {
            var resposta = Mensagem.Show(this, "Isso substitui as Faixas de Progressão e os Detalhes da Progressão atuais pelos valores padrão (só nesta tela - ainda não é salvo até você clicar em \"Salvar\"). Continuar?",
                "BridaRix", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (resposta != MessageBoxResult.Yes) return;

            // Only the on-screen state is rebuilt from the defaults; the service is written only
            // by Salvar.
            CarregarDe(_configuracoes.ObterValoresPadrao());
        }

        private void btnSair_Click(object sender, RoutedEventArgs e)
        {
            // Closes without saving; edits not saved are lost.
            Close();
        }

        #endregion
    }
}
