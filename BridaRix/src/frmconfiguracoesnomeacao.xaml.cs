using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TelveLin;
using BridaRix.Application.Interfaces;
using BridaRix.Domain;

namespace BridaRix
{
    public partial class FrmConfiguracoesNomeacao : Window
    {
        private readonly IConfiguracoesDeNomeacaoService _configuracoes;
        private const string ElementoProtegido = "Contorno";
        // Tamanho máximo (em caracteres) de cada campo cadastrável - os valores escolhidos aqui vão parar dentro dos nomes das
        // peças; o "_" é caractere reservado, já que é o separador do próprio nome - por isso a validação também recusa esse caractere.
        private const int TamanhoMaximoDeCampo = 40;
        private ObservableCollection<string> _modelos;
        private ObservableCollection<string> _classes;
        private ObservableCollection<string> _camadas;
        private ObservableCollection<string> _elementos;
        private ObservableCollection<TipoPecaConfig> _tiposPeca;
        // Flag pra ignorar o TextChanged da caixa/das checkboxes enquanto eu mesmo estou preenchendo os
        // controles da aba "Tag de Nome" (na carga e no "Restaurar padr\u00f5es") - sem isso, cada atribui\u00e7\u00e3o gera uma pr\u00e9via intermedi\u00e1ria.
        private bool _preenchendoTag;

        public FrmConfiguracoesNomeacao(IConfiguracoesDeNomeacaoService configuracoes)
        {
            InitializeComponent();
            // Mantém esta janela presa à área do CorelDRAW.
            LimitadorDeJanela.PrenderNaAreaDoCorel(this);
            // Preenche os combos da aba "Tag de Nome" (opções de caixa e campos que podem entrar no formato).
            cmbTagCaixa.ItemsSource = RegraDaTagDeNome.OpcoesDeCaixa.Select(o => o.Value).ToList();
            cmbTagCampo.ItemsSource = RegraDaTagDeNome.Campos.Select(c => c.Value).ToList();
            // The service is checked before CarregarDe runs, because loading reads
            // _configuracoes.Obter(); a null service fails here with ArgumentNullException instead
            // of inside the load.
            _configuracoes = configuracoes ?? throw new ArgumentNullException(nameof(configuracoes));

            CarregarDe(_configuracoes.Obter());
        }

        /// <summary>
        /// Popula os controles e as listas a partir de um objeto de configura\u00e7\u00e3o (o do disco na abertura, ou os valores padr\u00e3o
        /// disparados pelo bot\u00e3o "Restaurar padr\u00f5es" - em ambos os casos s\u00f3 nesta tela, sem gravar nada ainda).
        /// </summary>
        private void CarregarDe(ConfiguracoesDeNomeacaoModel config)
        {
            // Each load builds new collections rather than clearing the old ones, so "Restaurar
            // padrões" swaps every list at once. A null list in the configuration becomes an empty
            // one.
            _modelos = new ObservableCollection<string>(config.Modelos ?? new List<string>());
            _classes = new ObservableCollection<string>(config.Classes ?? new List<string>());
            _camadas = new ObservableCollection<string>(config.Camadas ?? new List<string>());
            _elementos = new ObservableCollection<string>(config.Elementos ?? new List<string>());
            _tiposPeca = new ObservableCollection<TipoPecaConfig>(config.TiposPeca ?? new List<TipoPecaConfig>());

            lstModelos.ItemsSource = _modelos;
            lstClasses.ItemsSource = _classes;
            lstCamadas.ItemsSource = _camadas;
            lstElementos.ItemsSource = _elementos;
            lstTiposPeca.ItemsSource = _tiposPeca;

            // This has to run after _camadas is rebuilt above, because the combo is rebound to the
            // new collection and its selection is checked against it.
            AtualizarComboDeCamadas();
            LimparCamposDeEdicao();

            // The preview is built before the CollectionChanged handler below is attached, so it
            // reads the just-loaded _tiposPeca once. Later adds and removals then refresh it
            // through the handler.
            MostrarRegraDaTag(config.RegraDaTagDeNome ?? new RegraDaTagDeNome());

            // A prévia da "Tag de Nome" lista todos os tipos de peça cadastrados na aba "Vincular Peças" - se alguém adicionar/remover tipo de peça,
            // atualiza a prévia na hora.
            _tiposPeca.CollectionChanged += (s, e) => AtualizarPreviaDaTag();
        }

        /// <summary>
        /// Mostra a regra da tag nos controles da aba "Tag de Nome" e atualiza a prévia, pra a aba já abrir populada
        /// (só nesta tela - não grava no disco até clicar em "Salvar").
        /// </summary>
        private void MostrarRegraDaTag(RegraDaTagDeNome regra)
        {
            // Ignora os eventos de mudança enquanto eu mesmo estou preenchendo estes controles (na carga e no "Restaurar
            // padrões") - sem isto, cada atribuição abaixo dispararia uma prévia intermediária.
            _preenchendoTag = true;
            try
            {
                // A blank or whitespace-only format is shown as the built-in format, so the tab
                // never opens with an empty pattern.
                txtTagFormato.Text = string.IsNullOrWhiteSpace(regra.Formato) ? "#{Peca}-{Numeracao}" : regra.Formato;
                // An unknown Caixa key makes FirstOrDefault return a default pair whose Value is
                // null. That falls back to the first option instead of leaving the combo empty.
                var opcaoCaixa = RegraDaTagDeNome.OpcoesDeCaixa.FirstOrDefault(o => o.Key == regra.Caixa);
                cmbTagCaixa.SelectedItem = opcaoCaixa.Value ?? RegraDaTagDeNome.OpcoesDeCaixa.First().Value;
                chkTagSemAcentos.IsChecked = regra.RemoverAcentos;
                chkTagSemEspeciais.IsChecked = regra.RemoverEspacosEEspeciais;
            }
            finally
            {
                _preenchendoTag = false;
            }

            // Atualiza a prévia uma única vez, já com todos os controles preenchidos.
            AtualizarPreviaDaTag();
        }

        /// <summary>
        /// Monta a regra a partir dos controles da aba "Tag de Nome" (o valor técnico do combo de caixa é o Key do par; a opção selecionada no combo é o Value).
        /// </summary>
        private RegraDaTagDeNome LerRegraDaTag()
        {
            var opcaoCaixa = cmbTagCaixa.SelectedItem as string;
            // This is the reverse lookup from the visible text to the key. With no selection, or
            // text that is not an option, the Key is null and the rule gets "Pascal".
            var caixa = RegraDaTagDeNome.OpcoesDeCaixa.FirstOrDefault(o => o.Value == opcaoCaixa).Key;
            return new RegraDaTagDeNome
            {
                Formato = (txtTagFormato.Text ?? "").Trim(),
                Caixa = string.IsNullOrEmpty(caixa) ? "Pascal" : caixa,
                RemoverAcentos = chkTagSemAcentos.IsChecked == true,
                RemoverEspacosEEspeciais = chkTagSemEspeciais.IsChecked == true
            };
        }

        /// <summary>
        /// Qualquer mudança na aba "Tag de Nome" (formato/caixa/acentos/especiais/texto-teste) atualiza a prévia na hora - exceto quando sou eu mesmo preenchendo os controles
        /// (na carga inicial e no "Restaurar padrões"), que viram UMA atualização só no fim de "MostrarRegraDaTag".
        /// </summary>
        private void RegraDaTag_Changed(object sender, RoutedEventArgs e)
        {
            // While MostrarRegraDaTag fills the controls, each change is ignored. The single
            // refresh at the end of that method replaces them.
            if (!_preenchendoTag)
                AtualizarPreviaDaTag();
        }

        /// <summary>
        /// Reconstrói a prévia da "Tag de Nome" usando a regra que está na tela AGORA (mesmo que o botão "Salvar" ainda não tenha sido clicado).
        /// </summary>
        private void AtualizarPreviaDaTag()
        {
            // Pode disparar durante a carga do XAML, antes de todos os controles existirem - protege contra NullReferenceException
            if (lstTagPrevia == null || lblTagTeste == null || txtTagFormato == null) return;

            var regra = LerRegraDaTag();
            // An invalid format clears the list and shows the error on the test label, so the
            // preview never shows names built from a broken pattern.
            if (!RegraDaTagDeNome.ValidarFormato(regra.Formato, out var erro))
            {
                // The "Tag de Nome: " prefix is removed only for this label. The Save dialog shows
                // the full message.
                lblTagTeste.Text = "\u26a0 " + erro.Replace("Tag de Nome: ", "");
                lstTagPrevia.ItemsSource = null;
                return;
            }

            // The size and numbering are fixed sample values, so every preview row uses the same
            // inputs and differs only in the piece-type name.
            const int tamanhoExemploFicticio = 36;
            const string numeracaoExemploFicticia = "AJ1";
            lblTagTeste.Text = "\u2192  " + regra.Montar(txtTagTeste.Text, tamanhoExemploFicticio, numeracaoExemploFicticia);

            // {t.Nome,-24} left-aligns the name in 24 characters, and the Consolas font keeps the
            // arrows in one column. Names longer than 24 characters, up to the 40 allowed, are not
            // cut and push their arrow to the right.
            lstTagPrevia.ItemsSource = (_tiposPeca ?? new ObservableCollection<TipoPecaConfig>())
                .Select(t => $"{t.Nome,-24} \u2192  {regra.Montar(t.Nome, tamanhoExemploFicticio, numeracaoExemploFicticia)}").ToList();
        }

        private void cmbTagCampo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var escolhido = cmbTagCampo.SelectedItem as string;
            // Setting SelectedIndex = -1 at the end of this method fires the handler again with a
            // null item, and it stops here.
            if (escolhido is null) return; // Disparado também quando a seleção é zerada - não faz nada.

            // Busca a variável técnica (Key) pelo texto visível (Value) e insere na posição atual do cursor no campo do formato.
            var variavel = RegraDaTagDeNome.Campos.FirstOrDefault(c => c.Value == escolhido).Key;
            if (string.IsNullOrEmpty(variavel)) return;

            // CaretIndex is clamped to the text length so Insert cannot go past the end of the
            // string.
            var posicao = Math.Min(txtTagFormato.CaretIndex, (txtTagFormato.Text ?? "").Length);
            txtTagFormato.Text = (txtTagFormato.Text ?? "").Insert(posicao, variavel);
            // The caret is placed right after the inserted field. For example, inserting a
            // 6-character field at position 3 puts the caret at 9, so the next field goes after
            // it.
            txtTagFormato.CaretIndex = posicao + variavel.Length;
            txtTagFormato.Focus();

            // Clearing the choice lets the same field be picked again, since choosing an
            // already-selected item raises no SelectionChanged.
            cmbTagCampo.SelectedIndex = -1; // "Zera" visualmente a escolha - o foco volta pro campo do formato
        }

        private void btnTagPadrao_Click(object sender, RoutedEventArgs e)
        {
            // This resets only the tag rule; the lists are not touched.
            MostrarRegraDaTag(new RegraDaTagDeNome()); // Volta à regra padrão
        }

        /// <summary>
        /// Recarrega o combo "Camada" da aba "Vincular Peças" a partir da lista atual de "Camadas" (aba Camadas),
        /// mantendo o item que estava selecionado se ele ainda existir - senão, seleciona o primeiro.
        /// </summary>
        private void AtualizarComboDeCamadas()
        {
            // The selection is read before unbinding, because setting ItemsSource to null clears
            // it.
            var selecionado = cmbTipoPecaCamada.SelectedItem as string;
            // _camadas is usually the same instance already bound, so the combo is reset to null
            // first and then rebound to force it to reread the items.
            cmbTipoPecaCamada.ItemsSource = null;
            cmbTipoPecaCamada.ItemsSource = _camadas;

            // A layer that was renamed or removed is no longer in the list, so the first layer is
            // selected instead. With no layers left, nothing is selected.
            if (selecionado != null && _camadas.Contains(selecionado))
                cmbTipoPecaCamada.SelectedItem = selecionado;
            else if (_camadas.Count > 0)
                cmbTipoPecaCamada.SelectedIndex = 0;
        }

        private void LimparCamposDeEdicao()
        {
            txtModelo.Text = "";
            txtClasse.Text = "";
            txtCamada.Text = "";
            txtElemento.Text = "";
            txtTipoPecaNome.Text = "";
        }

        // ---------- Modelos ----------

        private void lstModelos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lstModelos.SelectedItem is string s)
                txtModelo.Text = s;
        }

        private void btnAdicionarModelo_Click(object sender, RoutedEventArgs e)
            => AdicionarTexto(_modelos, txtModelo, "modelo");

        private void btnAtualizarModelo_Click(object sender, RoutedEventArgs e)
            => AtualizarTextoSimples(_modelos, lstModelos, txtModelo, "modelo");

        private void btnRemoverModelo_Click(object sender, RoutedEventArgs e)
            => RemoverTextoSimples(_modelos, lstModelos.SelectedItem as string, "modelo");

        // ---------- Classes ----------

        private void lstClasses_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lstClasses.SelectedItem is string s)
                txtClasse.Text = s;
        }

        private void btnAdicionarClasse_Click(object sender, RoutedEventArgs e)
            => AdicionarTexto(_classes, txtClasse, "classe");

        private void btnAtualizarClasse_Click(object sender, RoutedEventArgs e)
            => AtualizarTextoSimples(_classes, lstClasses, txtClasse, "classe");

        private void btnRemoverClasse_Click(object sender, RoutedEventArgs e)
            => RemoverTextoSimples(_classes, lstClasses.SelectedItem as string, "classe");

        // ---------- Camadas ----------

        private void lstCamadas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lstCamadas.SelectedItem is string s)
                txtCamada.Text = s;
        }

        private void btnAdicionarCamada_Click(object sender, RoutedEventArgs e)
        {
            AdicionarTexto(_camadas, txtCamada, "camada");
            AtualizarComboDeCamadas();
        }

        private void btnAtualizarCamada_Click(object sender, RoutedEventArgs e)
        {
            var selecionada = lstCamadas.SelectedItem as string;
            if (selecionada is null)
            {
                Mensagem.Show(this, "Selecione uma camada da lista pra atualizar.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var novoValor = txtCamada.Text?.Trim();
            if (string.IsNullOrEmpty(novoValor))
            {
                Mensagem.Show(this, "Informe uma camada.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ValidarCaracteresEValidarTamanho(novoValor, out var erroValidacao))
            {
                Mensagem.Show(this, erroValidacao, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Saving the unchanged value is allowed; only a collision with another entry is
            // refused.
            if (novoValor != selecionada && _camadas.Contains(novoValor))
            {
                Mensagem.Show(this, $"\"{novoValor}\" já está na lista.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Renomear uma camada tem que propagar pros "Tipos de peça" que apontam pra ela -
            // senão esses tipos ficam ligados a uma camada que não existe mais.
            var indice = _camadas.IndexOf(selecionada);
            // The layer is replaced at the same index, which keeps its position in the list.
            _camadas[indice] = novoValor;

            int tiposAjustados = 0;
            // ToList takes a snapshot of the matching types before any Camada is changed. Only
            // types pointing to the old name are updated.
            foreach (var tipo in _tiposPeca.Where(t => t.Camada == selecionada).ToList())
            {
                tipo.Camada = novoValor;
                tiposAjustados++;
            }
            // TipoPecaConfig edits do not notify the ListBox, so the list is refreshed by hand to
            // show the new layer name.
            if (tiposAjustados > 0)
                lstTiposPeca.Items.Refresh(); // atualiza a lista visual com a camada renomeada

            AtualizarComboDeCamadas();
            // The renamed item is selected again, because replacing it in the collection drops the
            // selection.
            lstCamadas.SelectedItem = novoValor;
        }

        private void btnRemoverCamada_Click(object sender, RoutedEventArgs e)
        {
            RemoverTextoSimples(_camadas, lstCamadas.SelectedItem as string, "camada");
            AtualizarComboDeCamadas();
        }

        // ---------- helpers ----------

        private void AdicionarTexto(ObservableCollection<string> lista, TextBox origem, string rotulo)
        {
            var novo = origem.Text?.Trim();
            if (string.IsNullOrEmpty(novo))
            {
                Mensagem.Show(this, $"Informe um {rotulo}.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ValidarCaracteresEValidarTamanho(novo, out var erroValidacao))
            {
                Mensagem.Show(this, erroValidacao, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Contains compares strings exactly and is case-sensitive, so "Frente" and "frente"
            // count as different entries.
            if (lista.Contains(novo))
            {
                Mensagem.Show(this, $"\"{novo}\" já está na lista.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The text box is cleared only after the value is added; every failed check above
            // leaves the typed text in place.
            lista.Add(novo);
            origem.Text = "";
            origem.Focus();
        }

        private void AtualizarTextoSimples(ObservableCollection<string> lista, ListBox listBox, TextBox origem, string rotulo)
        {
            var selecionado = listBox.SelectedItem as string;
            if (selecionado is null)
            {
                Mensagem.Show(this, $"Selecione um {rotulo} da lista pra atualizar.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var novoValor = origem.Text?.Trim();
            if (string.IsNullOrEmpty(novoValor))
            {
                Mensagem.Show(this, $"Informe um {rotulo}.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ValidarCaracteresEValidarTamanho(novoValor, out var erroValidacao))
            {
                Mensagem.Show(this, erroValidacao, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // As with layers, the check skips the entry being edited, so it does not count as its
            // own duplicate.
            if (novoValor != selecionado && lista.Contains(novoValor))
            {
                Mensagem.Show(this, $"\"{novoValor}\" já está na lista.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var indice = lista.IndexOf(selecionado);
            lista[indice] = novoValor;
            listBox.SelectedItem = novoValor;
        }

        /// <summary>
        /// O valor vira pedaço do nome da peça (Elemento_TipoPeça_Modelo_Numeração) - limite de "TamanhoMaximoDeCampo" caracteres;
        /// e "_" é o caractere reservado que separa as partes do nome, não pode aparecer dentro de um campo.
        /// </summary>
        private bool ValidarCaracteresEValidarTamanho(string valor, out string mensagemErro)
        {
            // The "_" check runs before the length check, so a value that breaks both rules
            // reports the separator first.
            if (valor.IndexOf('_') >= 0)
            {
                mensagemErro = "Remova o \"_\" (sublinhado) do valor - esse caractere é reservado internamente pra compor o nome da peça (Elemento_TipoPeça_Modelo_Numeração) e não pode ser usado nos campos desta tela.";
                return false;
            }
            // The length is taken after Trim. A value of 40 characters passes, and 41 gives "(tem
            // 41)".
            if (valor.Length > TamanhoMaximoDeCampo)
            {
                mensagemErro = $"O valor não pode ter mais de {TamanhoMaximoDeCampo} caracteres (tem {valor.Length}).";
                return false;
            }
            mensagemErro = null;
            return true;
        }

        private void RemoverTextoSimples(ObservableCollection<string> lista, string selecionado, string rotulo)
        {
            if (selecionado is null)
            {
                Mensagem.Show(this, $"Selecione um {rotulo} da lista pra remover.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The duplicate checks keep each value at most once, so Remove deletes that single
            // entry.
            lista.Remove(selecionado);
        }

        // ---------- Elementos ----------

        // "Contorno" é um elemento fixo do sistema - protegido contra edição/remoção aqui.
        private void lstElementos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lstElementos.SelectedItem is string s)
                txtElemento.Text = s;
        }

        private void btnAdicionarElemento_Click(object sender, RoutedEventArgs e)
            => AdicionarTexto(_elementos, txtElemento, "elemento");

        private void btnAtualizarElemento_Click(object sender, RoutedEventArgs e)
        {
            // The match against "Contorno" is exact and case-sensitive, and it is checked on the
            // selected item, not on the typed text.
            if (lstElementos.SelectedItem is string selecionado && selecionado == ElementoProtegido)
            {
                Mensagem.Show(this, "\"Contorno\" é um elemento fixo do sistema e não pode ser editado.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            AtualizarTextoSimples(_elementos, lstElementos, txtElemento, "elemento");
        }

        private void btnRemoverElemento_Click(object sender, RoutedEventArgs e)
        {
            if (lstElementos.SelectedItem is string selecionado && selecionado == ElementoProtegido)
            {
                Mensagem.Show(this, "\"Contorno\" é um elemento fixo do sistema e não pode ser removido.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            RemoverTextoSimples(_elementos, lstElementos.SelectedItem as string, "elemento");
        }

        // ---------- Tipos de peça ----------

        private void lstTiposPeca_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // If the type's layer is no longer in the list, the combo keeps its current selection.
            if (lstTiposPeca.SelectedItem is TipoPecaConfig t)
            {
                txtTipoPecaNome.Text = t.Nome;
                if (t.Camada != null && _camadas.Contains(t.Camada))
                    cmbTipoPecaCamada.SelectedItem = t.Camada;
            }
        }

        private void btnAdicionarTipoPeca_Click(object sender, RoutedEventArgs e)
        {
            var nome = txtTipoPecaNome.Text?.Trim();
            var camada = cmbTipoPecaCamada.SelectedItem as string;

            if (string.IsNullOrEmpty(nome))
            {
                Mensagem.Show(this, "Informe o nome do tipo de peça.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ValidarCaracteresEValidarTamanho(nome, out var erroValidacao))
            {
                Mensagem.Show(this, erroValidacao, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Types are unique by name only; two types may share the same layer.
            if (_tiposPeca.Any(t => t.Nome == nome))
            {
                Mensagem.Show(this, $"O tipo de peça \"{nome}\" já está cadastrado.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The layer is checked last, so name errors are reported first even when no layer
            // exists.
            if (string.IsNullOrEmpty(camada))
            {
                Mensagem.Show(this, "Cadastre e escolha uma camada primeiro (aba Camadas).", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _tiposPeca.Add(new TipoPecaConfig { Nome = nome, Camada = camada });
            txtTipoPecaNome.Text = "";
            txtTipoPecaNome.Focus();
        }

        private void btnAtualizarTipoPeca_Click(object sender, RoutedEventArgs e)
        {
            if (!(lstTiposPeca.SelectedItem is TipoPecaConfig selecionado))
            {
                Mensagem.Show(this, "Selecione um tipo de peça da lista pra atualizar.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var novoNome = txtTipoPecaNome.Text?.Trim();
            var novaCamada = cmbTipoPecaCamada.SelectedItem as string;

            if (string.IsNullOrEmpty(novoNome))
            {
                Mensagem.Show(this, "Informe o nome do tipo de peça.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ValidarCaracteresEValidarTamanho(novoNome, out var erroValidacao))
            {
                Mensagem.Show(this, erroValidacao, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The type being edited is excluded from the duplicate check, so changing only its
            // layer is allowed.
            if (novoNome != selecionado.Nome && _tiposPeca.Any(t => t.Nome == novoNome))
            {
                Mensagem.Show(this, $"O tipo de peça \"{novoNome}\" já está cadastrado.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrEmpty(novaCamada))
            {
                Mensagem.Show(this, "Cadastre e escolha uma camada primeiro (aba Camadas).", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The object is changed in place. It is the same instance held by _tiposPeca, so the
            // later save includes the change.
            selecionado.Nome = novoNome;
            selecionado.Camada = novaCamada;
            lstTiposPeca.Items.Refresh(); // atualiza a lista visual (ListBox não observa mudanças dentro do próprio item automaticamente com este padrão simples)
        }

        private void btnRemoverTipoPeca_Click(object sender, RoutedEventArgs e)
        {
            if (!(lstTiposPeca.SelectedItem is TipoPecaConfig selecionado))
            {
                Mensagem.Show(this, "Selecione um tipo de peça da lista pra remover.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _tiposPeca.Remove(selecionado);
        }

        // ---------- Salvar / Restaurar / Sair ----------

        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            // The rule is checked before anything is built. An invalid format opens the "Tag de
            // Nome" tab and nothing is saved.
            var regra = LerRegraDaTag();
            if (!RegraDaTagDeNome.ValidarFormato(regra.Formato, out var erroTag))
            {
                tabTagDeNome.IsSelected = true;
                Mensagem.Show(this, erroTag, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Monta o objeto inteiro de uma vez a partir das coleções atuais e grava de uma vez só.
            // As demais configurações devolvidas por Obter() continuam intactas (nunca tocadas aqui).
            var config = _configuracoes.Obter();
            // Obter() is read again here so only these six properties are replaced. Its other
            // settings are written back as they came.
            config.Modelos = _modelos.ToList();
            config.RegraDaTagDeNome = regra;
            config.Classes = _classes.ToList();
            config.Camadas = _camadas.ToList();
            config.Elementos = _elementos.ToList();
            config.TiposPeca = _tiposPeca.ToList();

            try
            {
                // If Salvar throws, the window stays open with the edits, and the error is shown
                // without losing what was typed.
                _configuracoes.Salvar(config);
                Mensagem.Show(this, "Configuração salva.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Mensagem.Erro(this, "Não foi possível salvar a configuração.", ex, null, "BridaRix");
            }
        }

        private void btnRestaurarPadroes_Click(object sender, RoutedEventArgs e)
        {
            var resposta = Mensagem.Show(this,
                "Isso substitui as listas atuais (Modelos, Classes, Tipos de Peça, Camadas, Elementos) e a regra da Tag de Nome pelos valores padrão (só nesta tela - ainda não é salvo até você clicar em \"Salvar\"). Continuar?",
                "BridaRix", MessageBoxButton.YesNo, MessageBoxImage.Question);

            // Only the screen is reloaded from the defaults; the disk changes only when "Salvar"
            // is clicked.
            if (resposta == MessageBoxResult.Yes)
                CarregarDe(_configuracoes.ObterValoresPadrao());
        }

        /// <summary>
        /// Closing does not save; unsaved edits are discarded.
        /// </summary>
        private void btnSair_Click(object sender, RoutedEventArgs e) => Close();
    }
}
