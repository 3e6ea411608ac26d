using BridaRix.Application.Interfaces;
using BridaRix.Domain;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace BridaRix
{
    /// <summary>
    /// Palheta de trabalho do nomear - fica aberta enquanto o usuário nomeia peça a peça, acompanhando
    /// a seleção no Corel, ou usando "Atualizar" para ler a seleção de novo.
    /// O botão principal muda conforme o que está selecionado.
    /// </summary>
    // LimitadorDeJanela (TelveLin): palheta prende na área do Corel e permite interagir
    // com o Corel enquanto ela está aberta
    public partial class FrmNomear : System.Windows.Window
    {
        private readonly INomeacaoService _nomeacaoService;
        private readonly IConfiguracoesDeNomeacaoService _configuracoes;
        /// <summary>Modelo do documento/projeto aberto; devolve null ou vazio se não houver.</summary>
        private readonly System.Func<string> _modeloDoProjetoAtivo;

        private enum Estado
        {
            Nada,
            NovaPeca,
            NovoElemento,
            PecaCadastrada,
            RenomearPeca,
            LoteElementos,
            LotePecas
        }

        /// <summary>
        /// This polls every 500 ms. The signature avoids rereading the whole object when nothing
        /// changed.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _vigiaDaSelecao
            = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };

        private Estado _estado = Estado.Nada;
        private DadosObjeto _info;
        private int _quantidade;
        private string _modeloDoProjeto;
        /// <summary>Assinatura da seleção no estado em que está a tela.</summary>
        private string _ultimaSelecao;
        /// <summary>> 0 enquanto o próprio nomear está mexendo na seleção - o vigia volta
        /// a ler a seleção quando isso termina.</summary>
        private int _ocupado;
        private bool _carregando;
        private double _passoDaRotacaoMostrada;

        private const int AgrupamentoPadrao = 2;
        private const int AgrupamentoMaximo = 99;
        private const string ElementoContorno = "Contorno";

        public FrmNomear(
            INomeacaoService nomeacaoService,
            IConfiguracoesDeNomeacaoService configuracoes,
            System.Func<string> modeloDoProjetoAtivo = null)
        {
            InitializeComponent();
            // The palette is tied to Corel's area and lets the user keep working in Corel while it
            // is open.
            global::TelveLin.LimitadorDeJanela.PrenderNaAreaDoCorel(this);
            global::TelveLin.LimitadorDeJanela.PermitirInteracaoDuranteModal(this);
            _nomeacaoService = nomeacaoService ?? throw new ArgumentNullException(nameof(nomeacaoService));
            _configuracoes = configuracoes ?? throw new ArgumentNullException(nameof(configuracoes));
            _modeloDoProjetoAtivo = modeloDoProjetoAtivo;
            Loaded += FrmNomear_Loaded;
            _vigiaDaSelecao.Tick += VigiaDaSelecao_Tick;
            // The timer is stopped when the window closes so it does not keep reading the
            // selection for a form that no longer exists.
            Closed += (s, e) => _vigiaDaSelecao.Stop();
        }

        private void FrmNomear_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // _carregando blocks AoMudarCampos while the combos are being filled, so the
                // selections set here do not recalculate the state halfway through.
                _carregando = true;
                CarregarListasConfiguraveis();
                _carregando = false;

                // cmbElemento é combo editável: TextChanged cobre o elemento digitado. No SelectionChanged o
                // texto ainda não foi atualizado, então a leitura fica para o próximo ciclo do Dispatcher.
                this.cmbElemento.SelectionChanged += (s, ev) =>
                    this.Dispatcher.BeginInvoke((System.Action)(() => this.AoMudarCampos()), new object[0]);

                this.cmbElemento.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,
                    new System.Windows.Controls.TextChangedEventHandler((s, ev) => this.AoMudarCampos()));
                // tipo de peça e modelo: preview do nome em tempo real
                this.cmbTipoPeca.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,
                    new System.Windows.Controls.TextChangedEventHandler((s, ev) => this.AtualizarPreview()));
                this.cmbModelo.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,
                    new System.Windows.Controls.TextChangedEventHandler((s, ev) => this.AtualizarPreview()));
                this.cmbNumeracao.SelectionChanged += (s, ev) => this.AoMudarCampos();

                LerSelecao(automatico: false);
                // The signature is stored only after the first read, so the watcher's first tick
                // does not reread the same selection.
                _ultimaSelecao = _nomeacaoService.AssinaturaDaSelecao();
                _vigiaDaSelecao.Start();
            }
            catch (Exception ex)
            {
                // This resets _carregando so that a failure after it was set does not leave every
                // field change ignored for the rest of the form's life.
                _carregando = false;
                Mensagem.Erro(null, "Não foi possível abrir o Nomear Peças.", ex);
            }
        }

        // Preenche Elemento, Tipos de Peça, Classe, Simetria (padrão "Simétrica"), rotação, tamanhos que atende,
        // Modelos e Numeração. Uma falha aqui é ignorada - a tela abre mesmo sem as listas.
        private void CarregarListasConfiguraveis()
        {
            try
            {
                this.cmbElemento.ItemsSource = _nomeacaoService.ObterElementos();
                // Piece types are sorted pt-BR, ignoring case, so accented names fall next to
                // their letter.
                this.cmbTipoPeca.ItemsSource = _nomeacaoService.ObterTiposPeca()
                    .OrderBy(t => t, System.StringComparer.Create(new System.Globalization.CultureInfo("pt-BR"), true))
                    .ToList();
                this.cmbClasse.ItemsSource = _nomeacaoService.ObterClasses();
                this.cmbSimetria.ItemsSource = SimetriaDaPeca.Todos;
                this.cmbSimetria.SelectedItem = "Simétrica";
                PrepararControlesDeRotacao();

                this.cmbAgrupamentoNumeracao.ItemsSource = AgrupamentoDaPeca.OpcoesDaTela;
                MostrarAgrupamentoDaNumeracao(null);

                // Contorno is preferred as the starting element. If it is not there, the first one
                // in the list is used.
                if (this.cmbElemento.Items.Contains(ElementoContorno))
                    this.cmbElemento.SelectedItem = ElementoContorno;
                else if (this.cmbElemento.Items.Count > 0)
                    this.cmbElemento.SelectedIndex = 0;

                if (this.cmbTipoPeca.Items.Count > 0)
                    this.cmbTipoPeca.SelectedIndex = 0;
                if (this.cmbClasse.Items.Count > 0)
                    this.cmbClasse.SelectedIndex = 0;

                CarregarModelos();
                CarregarNumeracaoDoEsquemaAtivo();
            }
            catch (Exception)
            {
                // opcional, segue
            }
        }

        // Modelos persistidos nas configurações de nomeação, sem duplicatas e em ordem alfabética; o texto
        // começa vazio (o modelo do projeto entra depois, em AplicarModeloDoProjeto).
        private void CarregarModelos()
        {
            try
            {
                ConfiguracoesDeNomeacaoModel config = _configuracoes.Obter();
                List<string> modelos = new List<string>();
                if (config?.Modelos != null)
                {
                    foreach (string m in config.Modelos)
                    {
                        // Trimmed and without exact duplicates. " A" and "A" become a single
                        // entry, but "a" and "A" stay as two.
                        if (!string.IsNullOrWhiteSpace(m) && !modelos.Contains(m.Trim()))
                            modelos.Add(m.Trim());
                    }
                }
                modelos.Sort(System.StringComparer.CurrentCultureIgnoreCase);
                this.cmbModelo.ItemsSource = modelos;
                // It starts empty so that only the project's model (AplicarModeloDoProjeto) or the
                // piece's model fills the field.
                this.cmbModelo.Text = string.Empty;
            }
            catch (Exception)
            {
                // opcional - Modelos vai vazio
            }
        }

        // Numeração: os tamanhos do esquema ativo. Mantém a escolha atual se ela estiver no esquema; senão
        // 38, senão o primeiro tamanho.
        private void CarregarNumeracaoDoEsquemaAtivo()
        {
            try
            {
                int? atual = this.cmbNumeracao.SelectedItem as int?;

                List<int> numeros = new List<int>();
                foreach (int n in _configuracoes.ObterNumerosDoEsquemaAtivo()) numeros.Add(n);
                numeros.Sort();

                this.cmbNumeracao.ItemsSource = numeros;
                // The order is: the current choice if it is still in the scheme, then 38, then the
                // smallest size, then none.
                if (atual.HasValue && numeros.Contains(atual.Value))
                    this.cmbNumeracao.SelectedItem = atual.Value;
                else if (numeros.Contains(38))
                    this.cmbNumeracao.SelectedItem = 38;
                else if (numeros.Count > 0)
                    this.cmbNumeracao.SelectedItem = numeros[0];
                else
                    this.cmbNumeracao.SelectedItem = null;
            }
            catch (Exception)
            {
                // opcional - combo fica vazia
            }
        }

        // A cada tick (0,5s) compara a assinatura da seleção com a última lida e só relê quando mudou;
        // não relê enquanto o próprio nomear está mexendo na seleção.
        private void VigiaDaSelecao_Tick(object sender, EventArgs e)
        {
            // The watcher does nothing while the form's own action is running. Its changes to the
            // selection are picked up once, when Ocupado finishes.
            if (_ocupado > 0) return;
            string assinatura = _nomeacaoService.AssinaturaDaSelecao();
            // A null signature means the selection could not be read. It is ignored rather than
            // treated as a change, so a transient failure does not clear the screen.
            if (assinatura == null || assinatura == _ultimaSelecao) return;
            _ultimaSelecao = assinatura;
            LerSelecao(automatico: true);
        }

        // Marca um período de operação própria - as mudanças que o nomear faz na seleção não disparam o vigia;
        // ao terminar, guarda a assinatura da seleção resultante.
        private void Ocupado(System.Action acao)
        {
            // This is a counter, not a flag, so nested calls stay covered. For example, an action
            // that reopens LerSelecao through MostrarResultado still counts as busy, and only the
            // outermost exit (back to 0) refreshes _ultimaSelecao.
            _ocupado++;
            try { acao(); }
            finally
            {
                _ocupado--;
                // The signature is taken after the action, so the watcher sees the selection the
                // action produced as already read. Without this, the next tick would reread and
                // could overwrite the fields the action just filled.
                if (_ocupado == 0) _ultimaSelecao = _nomeacaoService.AssinaturaDaSelecao();
            }
        }

        /// <summary>
        /// Lê o selecionado no Corel e decide o que a tela mostra. Uma peça já nomeada preenche os campos e a
        /// ficha; um objeto sem nome só tem os campos sugeridos quando a leitura não é automática
        /// (<paramref name="automatico"/>), para não sobrescrever o que o usuário já escolheu.
        /// </summary>
        private void LerSelecao(bool automatico)
        {
            // While fields are being filled from the selection, AoMudarCampos is ignored. The
            // state is calculated only once, at the end, by AtualizarEstado, which runs outside
            // the try so it also runs after a read failure.
            _carregando = true;
            try
            {
                _quantidade = _nomeacaoService.ContarSelecionados();
                _info = _quantidade > 0 ? _nomeacaoService.ObterInformacoesObjeto() : null;
                _modeloDoProjeto = LerModeloDoProjeto();

                if (_info != null && _info.NomePeca != null)
                {
                    PreencherCampos(_info.Elemento, _info.TipoPeca, _info.Modelo, _info.Numeracao);
                    PreencherFicha(_info);
                }
                else
                {
                    // sem nome de peça: se o objeto tem um nome, tenta tirar os campos dele
                    if (_info != null && !automatico && !string.IsNullOrEmpty(_info.NomeAtual) && _info.NomeAtual != "(sem nome)")
                        PreencherCamposPeloNome(_info.NomeAtual);
                    if (_info != null && !automatico)
                        PreencherFicha(_info);
                    // The project model goes in after the fields parsed from the name, so it wins
                    // over the model taken from the object's name.
                    AplicarModeloDoProjeto();
                }
            }
            catch (Exception)
            {
                // A read error leaves the state as Nada, quantity 0 and no info, so no action
                // button acts on stale data.
                _info = null;
                _quantidade = 0;
                // falha de leitura do Corel: trata como "nada selecionado"
            }
            finally
            {
                _carregando = false;
            }

            AtualizarEstado();
        }

        // Modelo do documento/projeto ativo; erro na leitura vale como "sem projeto".
        private string LerModeloDoProjeto()
        {
            try { return _modeloDoProjetoAtivo?.Invoke(); }
            catch { return null; }
        }

        // Modelo do projeto ativo na combo: entra na lista se ainda não estiver lá e vira o texto do campo.
        private void AplicarModeloDoProjeto()
        {
            if (string.IsNullOrWhiteSpace(_modeloDoProjeto)) return;
            List<string> lista = this.cmbModelo.ItemsSource as List<string>;
            // This uses a new list instead of changing the current one, so the combo sees a new
            // ItemsSource and updates.
            if (lista != null && !lista.Contains(_modeloDoProjeto))
            {
                lista = new List<string>(lista) { _modeloDoProjeto };
                lista.Sort(System.StringComparer.CurrentCultureIgnoreCase);
                this.cmbModelo.ItemsSource = lista;
            }
            this.cmbModelo.Text = _modeloDoProjeto;
        }

        private void PreencherCampos(string elemento, string tipoPeca, string modelo, int? numeracao)
        {
            if (!string.IsNullOrEmpty(elemento)) this.cmbElemento.Text = elemento;
            if (!string.IsNullOrEmpty(tipoPeca)) this.cmbTipoPeca.Text = tipoPeca;
            if (!string.IsNullOrEmpty(modelo)) this.cmbModelo.Text = modelo;
            if (numeracao.HasValue) SelecionarNumeracao(numeracao.Value);
        }

        private void PreencherFicha(DadosObjeto info)
        {
            this.cmbClasse.Text = info.Classe ?? "";
            // Missing values get defaults: version "1.0", pairs AgrupamentoPadrao (2), symmetry
            // "Simétrica".
            this.txtVersao.Text = info.Versao ?? "1.0";
            // This shows 2 when the piece has no saved value, even though "Dados gravados" shows
            // "(vazio)" for that case.
            this.txtAgrupamento.Text = (info.Agrupamento ?? AgrupamentoPadrao).ToString();
            MostrarAgrupamentoDaNumeracao(info.AgrupamentoDaNumeracao);
            this.cmbSimetria.SelectedItem = info.Simetria ?? "Simétrica";
            MostrarRotacao(info.Rotacao);
        }

        private void SelecionarNumeracao(int numero)
        {
            // The piece's size may be outside the active scheme. It goes into the list, kept
            // sorted, instead of leaving the combo without a selection.
            if (!this.cmbNumeracao.Items.Contains(numero))
            {
                // a numeração da peça pode estar fora da faixa de tamanhos - entra na lista
                List<int> numeros = this.cmbNumeracao.Items.OfType<int>().ToList();
                numeros.Add(numero);
                numeros.Sort();
                this.cmbNumeracao.ItemsSource = numeros;
            }
            this.cmbNumeracao.SelectedItem = numero;
        }

        // Tira os campos do nome do objeto no layout Elemento_TipoPeca_Modelo_Numeracao (4 partes ou mais).
        // Quando o nome não segue esse layout, os campos ficam como estão.
        private void PreencherCamposPeloNome(string nome)
        {
            string[] partes = (nome ?? "").Split('_');
            // Names with fewer than 4 parts separated by "_" are left alone. Extra parts beyond
            // the fourth are ignored.
            if (partes.Length < 4) return;
            this.cmbElemento.Text = partes[0];
            this.cmbTipoPeca.Text = partes[1];
            this.cmbModelo.Text = partes[2];
            // A fourth part that is not a number keeps the current size.
            if (int.TryParse(partes[3], out int numero))
                SelecionarNumeracao(numero);
        }

        private void AoMudarCampos()
        {
            if (_carregando) return;
            AtualizarEstado();
        }

        /// <summary>Elemento digitado na tela (sem espaços nas pontas).</summary>
        private string ElementoDaTela => (this.cmbElemento?.Text ?? "").Trim();

        /// <summary>Numeração escolhida; sem escolha, 38.</summary>
        private int ObterNumeracaoSelecionada()
        {
            // With no choice, for example an empty scheme, it falls back to 38. That is the same
            // default CarregarNumeracaoDoEsquemaAtivo tries.
            return this.cmbNumeracao?.SelectedItem is int v ? v : 38;
        }

        /// <summary>
        /// Decide o estado da tela a partir do que está selecionado e do que está na tela:
        /// <list type="bullet">
        /// <item>nada selecionado;</item>
        /// <item>vários selecionados: em lote - com nome (peças, editar a ficha) ou sem nome (elementos,
        /// nomear com sufixo _1, _2...);</item>
        /// <item>um selecionado sem nome: peça nova (Contorno) ou elemento novo;</item>
        /// <item>um selecionado com nome: editar a ficha (mesmo elemento e numeração) ou renomear (trocou
        /// elemento/numeração).</item>
        /// </list>
        /// Chamada a cada mudança na seleção ou nos campos.
        /// </summary>
        private void AtualizarEstado()
        {
            try
            {
                // contorno reflects what is typed on screen, not the selected object. It decides
                // NovaPeca versus NovoElemento, and also whether the sheet is shown.
                bool contorno = string.Equals(ElementoDaTela, ElementoContorno, StringComparison.OrdinalIgnoreCase);

                if (_quantidade <= 0 || _info == null)
                    _estado = Estado.Nada;
                else if (_quantidade > 1)
                    _estado = _info.NomePeca != null ? Estado.LotePecas : Estado.LoteElementos;
                else if (_info.NomePeca != null)
                    _estado = string.Equals(ElementoDaTela, _info.Elemento ?? ElementoContorno, StringComparison.OrdinalIgnoreCase)
                              && (!_info.Numeracao.HasValue || ObterNumeracaoSelecionada() == _info.Numeracao.Value)
                        ? Estado.PecaCadastrada
                        : Estado.RenomearPeca;
                else
                    _estado = contorno ? Estado.NovaPeca : Estado.NovoElemento;

                MostrarEstado(contorno);
                AtualizarPreview();
            }
            catch (Exception)
            {
                // erro de UI: a tela fica como está
            }
        }

        /// <summary>Pincel do recurso do app, com a reserva quando o recurso faltar.</summary>
        private Brush Pincel(string chave, Brush reserva)
        {
            return this.TryFindResource(chave) as Brush ?? reserva;
        }

        /// <summary>Pinta a janela conforme <see cref="_estado"/>: textos do cartão da seleção, cor da etiqueta,
        /// texto do botão, visibilidade da ficha e da rotação por peça.</summary>
        private void MostrarEstado(bool contorno)
        {
            string titulo, detalhe, etiqueta = null, corEtiqueta = "Neutro", botao, dica;
            string pecaAtual = _info?.NomePeca != null
                ? $"{_info.TipoPeca} {_info.Numeracao} · {_info.Modelo}"
                : null;
            string linhaModelo = string.IsNullOrWhiteSpace(_modeloDoProjeto)
                ? "Documento sem projeto - escolha o modelo"
                : "Projeto: " + _modeloDoProjeto;

            switch (_estado)
            {
                case Estado.NovaPeca:
                    titulo = "Objeto sem nome";
                    detalhe = linhaModelo;
                    etiqueta = "Nova peça"; corEtiqueta = "Info";
                    botao = "Criar peça"; dica = "Nomeia o contorno selecionado e cria a peça (grupo, camada do tipo, ficha).";
                    break;
                case Estado.NovoElemento:
                    titulo = "Objeto sem nome";
                    detalhe = "Vai entrar na peça " + ConstruirNomeDaPeca();
                    etiqueta = "Novo elemento"; corEtiqueta = "Info";
                    botao = "Adicionar à peça";
                    dica = "Nomeia o objeto como " + ElementoDaTela + " da peça indicada (o Contorno dela já precisa existir).";
                    break;
                case Estado.PecaCadastrada:
                    titulo = pecaAtual;
                    detalhe = "Selecionado: " + (_info.Elemento ?? ElementoContorno);
                    etiqueta = "Cadastrada"; corEtiqueta = "Ok";
                    botao = "Salvar alterações";
                    dica = "Grava a ficha (peças por par, simetria, tamanhos, versão, classe) e, se mudaram, o tipo de peça e o modelo - sem desagrupar.";
                    break;
                case Estado.RenomearPeca:
                    titulo = pecaAtual;
                    detalhe = "Elemento ou numeração trocados: o objeto será nomeado de novo";
                    etiqueta = "Renomear"; corEtiqueta = "Aviso";
                    botao = "Renomear peça";
                    dica = "Nomeia de novo o objeto selecionado com o elemento e a numeração da tela.";
                    break;
                case Estado.LoteElementos:
                    titulo = $"{_quantidade} objetos selecionados";
                    detalhe = "Cada um vira " + ElementoDaTela + "_1, _2... da peça " + ConstruirNomeDaPeca();
                    etiqueta = "Lote"; corEtiqueta = "Info";
                    botao = $"Nomear {_quantidade} objetos";
                    dica = "Nomeia todos os objetos selecionados como o mesmo elemento da peça, com sufixo automático. Não serve para o Contorno.";
                    break;
                case Estado.LotePecas:
                    titulo = $"{_quantidade} objetos selecionados";
                    detalhe = "Peças cadastradas - a ficha é gravada em todas";
                    etiqueta = "Lote"; corEtiqueta = "Ok";
                    botao = "Salvar nas peças";
                    dica = "Grava a ficha em todas as peças selecionadas. Tipo de peça e modelo só mudam se forem todas do mesmo tipo/modelo.";
                    break;
                default:
                    titulo = "Nada selecionado";
                    detalhe = "Selecione no Corel o contorno ou o elemento a nomear.";
                    // With nothing selected, the button still follows the element on screen, so
                    // the text matches the action the user is preparing.
                    botao = contorno ? "Criar peça" : "Adicionar à peça";
                    dica = "Selecione um objeto no Corel primeiro.";
                    break;
            }

            this.lblSelecaoTitulo.Text = titulo ?? "";
            this.lblSelecaoDetalhe.Text = detalhe ?? "";
            this.cartaoSelecao.ToolTip = _info == null ? null :
                "Nome atual: " + _info.NomeAtual
                + "\nTipo: " + (_info.IsGroup ? "grupo - " : "") + _info.TipoObjeto
                + (string.IsNullOrEmpty(_info.Hash) ? "" : "\nIdentificador: " + _info.Hash);

            if (etiqueta == null)
                this.etiquetaEstado.Visibility = Visibility.Collapsed;
            else
            {
                this.etiquetaEstado.Visibility = Visibility.Visible;
                this.lblEstado.Text = etiqueta;
                // The resource keys are built from corEtiqueta, for example "IsEstadoOkFundo".
                // When a resource is missing, the fixed brush is used instead of leaving the tag
                // unpainted.
                this.etiquetaEstado.Background = Pincel("IsEstado" + corEtiqueta + "Fundo", Brushes.White);
                this.etiquetaEstado.BorderBrush = Pincel("IsEstado" + corEtiqueta + "Borda", Brushes.LightGray);
                this.lblEstado.Foreground = Pincel("IsEstado" + corEtiqueta + "Texto", Brushes.DimGray);
            }

            this.btnAcao.Content = botao;
            this.btnAcao.ToolTip = dica;

            bool lotePecas = _estado == Estado.LotePecas;
            bool peca = _estado == Estado.PecaCadastrada || _estado == Estado.RenomearPeca || lotePecas;
            // Lote de peças não mexe em Elemento/Numeração/Classe: esconder os campos evita acreditar que o
            // lote vai virar um elemento só.
            this.campoElemento.Visibility = lotePecas ? Visibility.Collapsed : Visibility.Visible;
            this.campoNumeracao.Visibility = lotePecas ? Visibility.Collapsed : Visibility.Visible;
            this.campoClasse.Visibility = lotePecas ? Visibility.Collapsed : Visibility.Visible;
            // The sheet (pairs, symmetry, sizes, version) appears for a batch of pieces or when
            // the element on screen is Contorno, except in a batch of elements, where Contorno is
            // not allowed.
            bool mostrarFicha = lotePecas || (contorno && _estado != Estado.LoteElementos);
            this.areaFicha.Visibility = mostrarFicha ? Visibility.Visible : Visibility.Collapsed;
            // Rotation is saved on a piece, so it only appears when the selection already has a
            // registered piece.
            this.areaRotacao.Visibility = peca ? Visibility.Visible : Visibility.Collapsed;
            this.lblRotuloModelo.Text = string.IsNullOrWhiteSpace(_modeloDoProjeto)
                || !string.Equals(this.cmbModelo.Text?.Trim(), _modeloDoProjeto, StringComparison.OrdinalIgnoreCase)
                    ? "Modelo" : "Modelo (do projeto)";
        }

        // Nome da peça (TipoPeca_Modelo_Numeração) com o texto da tela, como foi digitado/selecionado.
        private string ConstruirNomeDaPeca()
        {
            string tipoPeca = (this.cmbTipoPeca?.Text ?? "").Trim();
            string modelo = (this.cmbModelo?.Text ?? "").Trim();
            return $"{tipoPeca}_{modelo}_{ObterNumeracaoSelecionada()}";
        }

        // Preview do nome que o objeto terá com o que está na tela; no lote de peças os nomes não mudam.
        private void AtualizarPreview()
        {
            try
            {
                if (this.lblPreviewNome == null) return;

                if (_estado == Estado.LotePecas)
                {
                    this.lblPreviewNome.Text = "Nomes não mudam (só a ficha, e o tipo/modelo se você trocar)";
                }
                else
                {
                    int numeracao = ObterNumeracaoSelecionada();
                    string nome = _nomeacaoService.ConstruirNome(
                        ElementoDaTela,
                        this.cmbTipoPeca?.Text ?? "",
                        this.cmbModelo?.Text ?? "",
                        numeracao);
                    // lote de elementos recebe sufixos _1, _2...
                    this.lblPreviewNome.Text = _estado == Estado.LoteElementos ? nome + "_1, _2..." : nome;
                }

                // The color always follows the chosen size, including in a batch of pieces.
                AtualizarPreviewCor(ObterNumeracaoSelecionada());

                if (this.lblRotuloModelo != null)
                    this.lblRotuloModelo.Text = string.IsNullOrWhiteSpace(_modeloDoProjeto)
                        || !string.Equals(this.cmbModelo.Text?.Trim(), _modeloDoProjeto, StringComparison.OrdinalIgnoreCase)
                            ? "Modelo" : "Modelo (do projeto)";
            }
            catch (Exception)
            {
                // preview não é essencial
            }
        }

        // Retângulo ao lado do nome: a cor que essa numeração terá ao ser aplicada (checkbox ligado);
        // com o checkbox desligado o retângulo fica esmaecido.
        private void AtualizarPreviewCor(int numeracao)
        {
            try
            {
                if (this.chkAplicarCor?.IsChecked == true)
                {
                    this.borderPreviewCor.Background = new SolidColorBrush(
                        _nomeacaoService.ObterCorPreview(numeracao));
                    this.borderPreviewCor.Opacity = 1;
                    this.borderPreviewCor.ToolTip = "Cor da numeração " + numeracao + ": "
                        + _nomeacaoService.ObterCorCmyk(numeracao);
                }
                else
                {
                    this.borderPreviewCor.Opacity = 0.25;
                    this.borderPreviewCor.ToolTip = "Sem cor (a peça não será pintada)";
                }
            }
            catch (Exception)
            {
                // preview não é essencial
            }
        }

        // Só atualiza o preview - a cor não muda o estado da tela.
        private void chkAplicarCor_CheckedChanged(object sender, RoutedEventArgs e)
        {
            AtualizarPreview();
        }

        private void btnAcao_Click(object sender, RoutedEventArgs e)
        {
            Ocupado(() =>
            {
                string assinatura = _nomeacaoService.AssinaturaDaSelecao();
                // The selection is compared with the signature the screen was built from. If it
                // changed since the last tick, the action would run against objects the user never
                // saw on screen. So the click only rereads the selection and asks for a second
                // click; nothing is named or saved on this pass.
                if (assinatura != null && assinatura != _ultimaSelecao)
                {
                    // a tela mostrava outra coisa - relê o que está selecionado e espera um segundo clique
                    _ultimaSelecao = assinatura;
                    LerSelecao(automatico: true);
                    Mensagem.Show(this, "A seleção no Corel mudou. Confira a tela e clique de novo em \""
                        + this.btnAcao.Content + "\".", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                switch (_estado)
                {
                    case Estado.Nada:
                        Mensagem.Show(this,
                            "Selecione no Corel o contorno (para criar a peça) ou o elemento a nomear.",
                            "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                        break;
                    case Estado.NovaPeca:
                    case Estado.NovoElemento:
                        NomearIndividual(renomear: false);
                        break;
                    case Estado.RenomearPeca:
                        NomearIndividual(renomear: true);
                        break;
                    case Estado.LoteElementos:
                        NomearLote();
                        break;
                    case Estado.PecaCadastrada:
                    case Estado.LotePecas:
                        SalvarFicha();
                        break;
                }
            });
        }

        /// <summary>
        /// Confere tipo de peça e modelo da tela: o modelo é obrigatório e nenhum dos dois pode conter "_",
        /// que separa as partes do nome. Avisa e devolve false quando não passam.
        /// </summary>
        private bool ValidarIdentificacao(out string tipoPeca, out string modelo)
        {
            tipoPeca = (this.cmbTipoPeca?.Text ?? "").Trim();
            modelo = (this.cmbModelo?.Text ?? "").Trim();

            // The model is required because it is part of every name. "_" is refused because it
            // splits the name into its parts.
            if (string.IsNullOrWhiteSpace(modelo))
            {
                Mensagem.Show(this,
                    "Escolha ou digite o modelo. (Com um documento de projeto aberto, ele vem preenchido.)",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                this.cmbModelo.Focus();
                return false;
            }
            if (modelo.Contains("_") || tipoPeca.Contains("_"))
            {
                Mensagem.Show(this,
                    "O modelo e o tipo de peça não podem conter \"_\" (sublinhado) - ele separa as partes do nome.",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            return true;
        }

        /// <summary>Peças por par do campo na tela (1 a 99).</summary>
        private bool LerPecasPorPar(out int agrupamento)
        {
            // Outside 1 to AgrupamentoMaximo (99), or not a whole number, it warns, focuses the
            // field and returns false with no writing.
            if (!int.TryParse(this.txtAgrupamento?.Text?.Trim(), out agrupamento)
                || agrupamento < 1 || agrupamento > AgrupamentoMaximo)
            {
                Mensagem.Show(this,
                    "Informe as peças por par: quantas peças iguais a esta formam um par (número inteiro de 1 a " + AgrupamentoMaximo + ").",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                this.txtAgrupamento?.Focus();
                this.txtAgrupamento?.SelectAll();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Cria a peça (Contorno) ou cadastra o elemento na peça indicada. <paramref name="renomear"/> é o
        /// caso de uma peça já com nome que trocou o elemento/numeração - pede confirmação antes de nomear.
        /// </summary>
        private void NomearIndividual(bool renomear)
        {
            try
            {
                if (!ValidarIdentificacao(out string tipoPeca, out string modelo)) return;

                // An empty element counts as Contorno, so "Criar peça" works with the field blank.
                string elemento = ElementoDaTela.Length == 0 ? ElementoContorno : ElementoDaTela;
                bool contorno = string.Equals(elemento, ElementoContorno, StringComparison.OrdinalIgnoreCase);
                int numeracao = ObterNumeracaoSelecionada();
                int agrupamento = AgrupamentoPadrao;
                var regraDasNumeracoes = (AgrupamentoDaPeca)null;

                // Only the Contorno reads and validates pairs and sizes. Other elements pass
                // AgrupamentoPadrao (2) and a null rule.
                if (contorno)
                {
                    // só o Contorno leva peças por par e tamanhos que atende
                    if (!LerPecasPorPar(out agrupamento)) return;
                    // The piece's size is included in the custom list. For example, typed 34,36
                    // with size 38 saves [34,36,38].
                    if (!TentarLerAgrupamentoDaNumeracao(numeracao, out regraDasNumeracoes)) return;
                }

                ResultadoNomeacao resultado;
                // The confirmation shows the name built by the same service that previews it.
                // Refusing returns before anything is written.
                if (renomear)
                {
                    string novoNome = _nomeacaoService.ConstruirNome(elemento, tipoPeca, modelo, numeracao);
                    MessageBoxResult confirma = Mensagem.Show(this,
                        "Renomear o objeto selecionado?\n\nDe: " + _info?.NomeAtual + "\nPara: " + novoNome,
                        "BridaRix", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (confirma != MessageBoxResult.Yes) return;
                }

                resultado = _nomeacaoService.NomearObjetoSelecionado(
                    elemento, tipoPeca, this.cmbClasse?.Text ?? "", modelo,
                    this.txtVersao?.Text ?? "", numeracao, this.chkAplicarCor?.IsChecked == true,
                    agrupamento, (this.cmbSimetria?.SelectedItem as string) ?? "Simétrica", regraDasNumeracoes);

                MostrarResultado(resultado, "BridaRix");
            }
            catch (Exception ex)
            {
                Mensagem.Erro(this, "Não foi possível nomear.", ex);
            }
        }

        /// <summary>
        /// Nomeia os objetos selecionados como um elemento da peça indicada, com sufixo automático _1, _2...
        /// Não serve para o Contorno, que é único por peça.
        /// </summary>
        private void NomearLote()
        {
            try
            {
                if (!ValidarIdentificacao(out string tipoPeca, out string modelo)) return;

                string elemento = ElementoDaTela;
                // A batch takes the same element with suffixes _1, _2. Contorno is refused because
                // there is only one per piece.
                if (elemento.Length == 0 || string.Equals(elemento, ElementoContorno, StringComparison.OrdinalIgnoreCase))
                {
                    Mensagem.Show(this, "Com vários objetos selecionados, escolha o elemento (Furo, Costura...)." +
                        "\n\nO Contorno é único por peça: selecione um contorno de cada vez para criar as peças.",
                        "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                    this.cmbElemento.Focus();
                    return;
                }

                ResultadoNomeacao resultado = _nomeacaoService.NomearEmLote(
                    elemento, tipoPeca, modelo, ObterNumeracaoSelecionada(),
                    this.chkAplicarCor?.IsChecked == true, this.cmbClasse?.Text ?? "");
                MostrarResultado(resultado, "BridaRix");
            }
            catch (Exception ex)
            {
                Mensagem.Erro(this, "Não foi possível nomear os objetos.", ex);
            }
        }

        /// <summary>
        /// Grava a ficha nas peças selecionadas (uma ou várias): classe, versão, peças por par, simetria e
        /// tamanhos que atende. Se o tipo de peça ou o modelo da tela diferem do gravado, a peça é renomeada
        /// sem desagrupar. Pede confirmação em lote ou quando algo vai ser renomeado.
        /// </summary>
        private void SalvarFicha()
        {
            try
            {
                if (!LerPecasPorPar(out int agrupamento)) return;
                // numeracao: null is passed because the sheet can go to several pieces of
                // different sizes, so no size is added to the custom list.
                if (!TentarLerAgrupamentoDaNumeracao(numeracao: null, out var regraDasNumeracoes)) return;

                string tipoPeca = (this.cmbTipoPeca?.Text ?? "").Trim();
                string modelo = (this.cmbModelo?.Text ?? "").Trim();
                // Here the model may be empty: unlike ValidarIdentificacao, an empty field only
                // means "do not change", and it is sent as null below.
                if (tipoPeca.Contains("_") || modelo.Contains("_"))
                {
                    Mensagem.Show(this, "O modelo e o tipo de peça não podem conter \"_\" (sublinhado) - ele separa as partes do nome.",
                        "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                bool lote = _estado == Estado.LotePecas;
                // The change is measured against _info read from the selection, ignoring case.
                // Only changing the case of the type or model does not rename.
                bool mudarTipo = _info != null && tipoPeca.Length > 0
                                 && !string.Equals(tipoPeca, _info.TipoPeca, StringComparison.OrdinalIgnoreCase);
                bool mudarModelo = _info != null && modelo.Length > 0
                                   && !string.Equals(modelo, _info.Modelo, StringComparison.OrdinalIgnoreCase);

                // confirmação só em lote ou quando algo vai ser renomeado; usa _info (lida na seleção) como referência
                if (lote || mudarTipo || mudarModelo)
                {
                    var sb = new System.Text.StringBuilder();
                    sb.AppendLine(lote
                        ? $"Gravar a ficha nas peças selecionadas ({_quantidade} objetos)?"
                        : "Salvar as alterações da peça?");
                    if (mudarTipo || mudarModelo)
                    {
                        sb.AppendLine();
                        sb.AppendLine("A peça será RENOMEADA (grupo, elementos e tags), sem desagrupar:");
                        if (mudarTipo) sb.AppendLine("  Tipo de peça: " + _info.TipoPeca + " → " + tipoPeca);
                        if (mudarModelo) sb.AppendLine("  Modelo: " + _info.Modelo + " → " + modelo);
                    }
                    if (lote)
                    {
                        sb.AppendLine();
                        sb.AppendLine("Tipo e modelo só mudam se as peças forem todas do mesmo tipo/modelo. A classe não muda em lote.");
                    }
                    if (Mensagem.Show(this, sb.ToString().TrimEnd(),
                        "BridaRix", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        return;
                }

                ResultadoNomeacao resultado = _nomeacaoService.AtualizarFichaDasPecas(
                    this.cmbClasse?.Text ?? "",
                    this.txtVersao?.Text ?? "",
                    agrupamento,
                    (this.cmbSimetria?.SelectedItem as string) ?? "Simétrica",
                    regraDasNumeracoes,
                    tipoPeca.Length == 0 ? null : tipoPeca,
                    modelo.Length == 0 ? null : modelo);
                MostrarResultado(resultado, "BridaRix");
            }
            catch (Exception ex)
            {
                Mensagem.Erro(this, "Não foi possível salvar a ficha.", ex);
            }
        }

        // Resultado bem-sucedido de até duas linhas vira notificação; o resto vai numa mensagem.
        // Depois de um sucesso, relê a seleção para mostrar o que foi aplicado.
        private void MostrarResultado(ResultadoNomeacao resultado, string titulo)
        {
            if (resultado == null) return;
            string texto = resultado.Mensagem ?? "";
            // Only lines with text are counted. For example, "Ok\n\nFeito" has 2 lines and becomes
            // a 3.2 s notification. Failures always go to a message box.
            int linhas = texto.Split('\n').Count(l => l.Trim().Length > 0);
            if (resultado.Ok && linhas <= 2)
                Mensagem.Notificar(this, texto.Length > 0 ? texto.Trim() : "Feito", 3200);
            else
                Mensagem.Show(this, texto, titulo,
                    MessageBoxButton.OK, resultado.Ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
            // Only a success rereads the selection. After a failure, the screen keeps what the
            // user typed so it can be corrected.
            if (resultado.Ok) LerSelecao(automatico: false);
        }

        private void cmbAgrupamentoNumeracao_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            AtualizarControlesDeAgrupamento();
        }

        /// <summary>A lista de tamanhos só vale no modo personalizado.</summary>
        private void AtualizarControlesDeAgrupamento()
        {
            if (this.cmbAgrupamentoNumeracao == null || this.txtTamanhosAgrupamento == null) return;
            // The text field is only enabled and visible in custom mode, so a leftover list from
            // another mode is not edited.
            bool personalizado = AgrupamentoDaPeca.ModoDaOpcao(this.cmbAgrupamentoNumeracao.SelectedIndex) == "Personalizado";
            this.txtTamanhosAgrupamento.IsEnabled = personalizado;
            this.txtTamanhosAgrupamento.Visibility = personalizado ? Visibility.Visible : Visibility.Collapsed;
        }

        private void MostrarAgrupamentoDaNumeracao(AgrupamentoDaPeca regra)
        {
            if (this.cmbAgrupamentoNumeracao == null || this.txtTamanhosAgrupamento == null) return;
            this.cmbAgrupamentoNumeracao.SelectedIndex = AgrupamentoDaPeca.OpcaoDoModo(regra);
            // The list text is only filled for a custom rule. Other modes clear it.
            this.txtTamanhosAgrupamento.Text = regra != null && regra.EhPersonalizado()
                ? AgrupamentoDaPeca.FormatarNumeros(regra.Numeros)
                : "";
            AtualizarControlesDeAgrupamento();
        }

        /// <summary>
        /// Lê os tamanhos que a peça atende. Sem modo escolhido, a regra fica null (vale a do projeto); no modo
        /// personalizado lê a lista digitada e inclui nela a <paramref name="numeracao"/> da peça, se houver.
        /// </summary>
        private bool TentarLerAgrupamentoDaNumeracao(int? numeracao, out AgrupamentoDaPeca regra)
        {
            regra = null;
            string modo = AgrupamentoDaPeca.ModoDaOpcao(this.cmbAgrupamentoNumeracao?.SelectedIndex ?? 0);
            // A null mode means "use the project's rule": a null rule is returned and it counts as
            // valid.
            if (modo == null) return true;
            if (modo != "Personalizado")
            {
                regra = new AgrupamentoDaPeca { Modo = modo };
                return true;
            }
            if (!AgrupamentoDaPeca.TentarLerNumeros(this.txtTamanhosAgrupamento?.Text, out List<int> numeros, out string aviso))
            {
                Mensagem.Show(this, aviso, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                this.txtTamanhosAgrupamento?.Focus();
                this.txtTamanhosAgrupamento?.SelectAll();
                return false;
            }
            if (numeracao.HasValue && !numeros.Contains(numeracao.Value))
                numeros.Add(numeracao.Value);
            numeros.Sort();
            regra = new AgrupamentoDaPeca { Modo = modo, Numeros = numeros };
            return true;
        }

        private void PrepararControlesDeRotacao()
        {
            this.cmbRegraRotacao.ItemsSource = OpcoesDeRotacao;
            this.cmbRegraRotacao.SelectedIndex = 0;
            AtualizarControlesDeRotacao();
        }

        private void cmbRegraRotacao_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            AtualizarControlesDeRotacao();
        }

        private void AtualizarControlesDeRotacao()
        {
            // Index 2 is "Segue o sentido do material" in OpcoesDeRotacao. Inverting and tolerance
            // only apply to it, so reordering that list breaks this index.
            bool personalizada = this.cmbRegraRotacao != null && this.cmbRegraRotacao.SelectedIndex == 2;

            if (this.chkPodeInverter != null)
                this.chkPodeInverter.IsEnabled = personalizada;
            if (this.txtToleranciaRotacao != null)
                this.txtToleranciaRotacao.IsEnabled = personalizada;
        }

        private void MostrarRotacao(RotacaoNoEncaixe rotacao)
        {
            // The step is not editable on screen. It is kept so that reapplying the rule does not
            // erase the step already saved on the piece.
            _passoDaRotacaoMostrada = rotacao?.PassoGraus ?? 0;

            if (rotacao == null)
                this.cmbRegraRotacao.SelectedIndex = 0;
            else if (rotacao.Modo == "Livre")
                this.cmbRegraRotacao.SelectedIndex = 1;
            else if (rotacao.Modo == "SegueOSentido")
                this.cmbRegraRotacao.SelectedIndex = 2;
            else
                this.cmbRegraRotacao.SelectedIndex = 0;

            this.chkPodeInverter.IsChecked = rotacao != null && rotacao.PodeInverter;
            // The tolerance is shown with a pt-BR comma. The parse in btnAplicarRotacao accepts a
            // comma or a dot for that reason.
            this.txtToleranciaRotacao.Text = (rotacao?.ToleranciaGraus ?? 0)
                .ToString("0.##", CultureInfo.GetCultureInfo("pt-BR"));
            this.runRotacaoAtual.Text = "  ·  " + (rotacao == null ? "configuração geral" : rotacao.Descrever());
            AtualizarControlesDeRotacao();
        }

        private void btnAplicarRotacao_Click(object sender, RoutedEventArgs e)
        {
            Ocupado(() =>
            {
                try
                {
                    // Index 0 ("Configuração geral") sends a null rotation, meaning the piece
                    // follows the general configuration.
                    RotacaoNoEncaixe rotacao = null;
                    int indice = this.cmbRegraRotacao?.SelectedIndex ?? 0;

                    if (indice == 1)
                    {
                        rotacao = new RotacaoNoEncaixe { Modo = "Livre" };
                    }
                    else if (indice == 2)
                    {
                        double tolerancia = 0;
                        // A comma is turned into a dot and the text is parsed invariant, so "2,5"
                        // and "2.5" both give 2.5. Empty means 0.
                        string textoTolerancia = (this.txtToleranciaRotacao?.Text ?? "").Trim().Replace(',', '.');
                        // Outside 0 to 45 degrees, or text that is not a number, nothing is saved.
                        if (textoTolerancia.Length > 0
                            && (!double.TryParse(textoTolerancia,
                                    System.Globalization.NumberStyles.Float,
                                    CultureInfo.InvariantCulture,
                                    out tolerancia)
                                || tolerancia < 0 || tolerancia > 45))
                        {
                            Mensagem.Show(this, "Informe a tolerância em graus, de 0 a 45.",
                                "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                            this.txtToleranciaRotacao?.Focus();
                            this.txtToleranciaRotacao?.SelectAll();
                            return;
                        }

                        rotacao = new RotacaoNoEncaixe
                        {
                            Modo = "SegueOSentido",
                            PodeInverter = this.chkPodeInverter?.IsChecked == true,
                            ToleranciaGraus = tolerancia,
                            PassoGraus = _passoDaRotacaoMostrada
                        };
                    }

                    MostrarResultado(_nomeacaoService.DefinirRotacaoNoEncaixe(rotacao), "Rotação no encaixe");
                }
                catch (Exception ex)
                {
                    Mensagem.Erro(this, "Não foi possível gravar a rotação no encaixe.", ex);
                }
            });
        }

        // Menu "..." com mais opções, aberto acima do botão.
        private void btnMais_Click(object sender, RoutedEventArgs e)
        {
            var menu = this.btnMais.ContextMenu;
            if (menu == null) return;
            menu.PlacementTarget = this.btnMais;
            // The menu opens above the button, which sits at the bottom of the palette.
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            menu.IsOpen = true;
        }

        // Tag de Nome nas peças selecionadas.
        private void btnTagNomeGbos_Click(object sender, RoutedEventArgs e)
        {
            Ocupado(() =>
            {
                try
                {
                    int quantidade = _nomeacaoService.ContarSelecionados();
                    if (quantidade == 0)
                    {
                        Mensagem.Show(this, "Selecione a peça (ou as peças) no Corel.", "Tag de Nome",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    // The argument says whether there is more than one selected piece.
                    ResultadoNomeacao resultado = _nomeacaoService.CriarTagNomeGbos(quantidade > 1);
                    MostrarResultado(resultado, "Tag de Nome");
                }
                catch (Exception ex)
                {
                    Mensagem.Erro(this, "Não foi possível criar a tag de nome.", ex);
                }
            });
        }

        // Reconstruir a organização das peças; sem seleção, varre o documento inteiro (com confirmação).
        private void btnReconstruirOrganizacao_Click(object sender, RoutedEventArgs e)
        {
            Ocupado(() =>
            {
                try
                {
                    // With nothing selected, the service works on the whole document, so
                    // confirmation is asked first.
                    if (_nomeacaoService.ContarSelecionados() == 0)
                    {
                        if (Mensagem.Show(this, "Nada selecionado - isso vai varrer o DOCUMENTO INTEIRO em busca de peças para reorganizar. Continuar?",
                            "BridaRix", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                            return;
                    }
                    ResultadoReconstrucao resultado = _nomeacaoService.ReconstruirOrganizacao();

                    var sb = new System.Text.StringBuilder();
                    sb.AppendLine($"Peças reconstruídas: {resultado.PecasReconstruidas}");
                    if (resultado.PecasComProblema.Count > 0)
                    {
                        sb.AppendLine();
                        sb.AppendLine($"Peças com problema ({resultado.PecasComProblema.Count}):");
                        foreach (string nome in resultado.PecasComProblema) sb.AppendLine("  • " + nome);
                    }
                    if (resultado.FormasNaoReconhecidas.Count > 0)
                    {
                        sb.AppendLine();
                        sb.AppendLine($"Formas com nome fora do padrão, ignoradas ({resultado.FormasNaoReconhecidas.Count}):");
                        // At most 15 unrecognized shapes are listed; the remaining count goes on a
                        // single line.
                        int limite = Math.Min(resultado.FormasNaoReconhecidas.Count, 15);
                        for (int i = 0; i < limite; i++) sb.AppendLine("  • " + resultado.FormasNaoReconhecidas[i]);
                        if (resultado.FormasNaoReconhecidas.Count > limite)
                            sb.AppendLine($"  ... e mais {resultado.FormasNaoReconhecidas.Count - limite}.");
                    }

                    Mensagem.Show(this, sb.ToString(), "Reconstruir organização",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    LerSelecao(automatico: false);
                }
                catch (Exception ex)
                {
                    Mensagem.Erro(this, "Não foi possível reconstruir.", ex);
                }
            });
        }

        private void mnuRenomearElementos_Click(object sender, RoutedEventArgs e)
        {
            Ocupado(() =>
            {
                try
                {
                    var frm = new FrmRenomearElemento(_nomeacaoService) { Owner = this };
                    frm.ShowDialog();
                    // This rereads only if the dialog reports that it renamed something.
                    if (frm.Renomeou) LerSelecao(automatico: false);
                }
                catch (Exception ex)
                {
                    Mensagem.Erro(this, "Não foi possível abrir Renomear elementos.", ex);
                }
            });
        }

        private void mnuReclassificarElementos_Click(object sender, RoutedEventArgs e)
        {
            Ocupado(() =>
            {
                try
                {
                    var frm = new FrmReclassificarElemento(_nomeacaoService) { Owner = this };
                    frm.ShowDialog();
                    // This rereads only if the dialog reports that it reclassified something.
                    if (frm.Reclassificou) LerSelecao(automatico: false);
                }
                catch (Exception ex)
                {
                    Mensagem.Erro(this, "Não foi possível abrir Reclassificar elementos.", ex);
                }
            });
        }

        /// <summary>
        /// Troca o modelo das peças sem desagrupar: lista os modelos das peças (da seleção, ou da página sem
        /// nada selecionado), pergunta o modelo de destino - sugerindo o do projeto ou o da tela - e renomeia
        /// as peças de cada modelo diferente dele. A ficha de cada peça não muda.
        /// </summary>
        private void mnuTrocarModelo_Click(object sender, RoutedEventArgs e)
        {
            Ocupado(() =>
            {
                try
                {
                    var modelos = _nomeacaoService.ObterContornosNumerados()
                        .Where(c => !string.IsNullOrWhiteSpace(c.Modelo))
                        .GroupBy(c => c.Modelo, System.StringComparer.Ordinal)
                        .Select(g => new { Modelo = g.Key, Pecas = g.Select(c => c.NomePeca).Distinct().Count() })
                        .OrderByDescending(m => m.Pecas)
                        .ToList();

                    string escopo = _nomeacaoService.ContarSelecionados() > 0 ? "na seleção" : "na página";
                    if (modelos.Count == 0)
                    {
                        Mensagem.Show(this, "Nenhuma peça nomeada " + escopo + ".",
                            "Trocar o modelo", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    // The suggested target is the project's model when it exists, otherwise the
                    // model on screen.
                    string destino = !string.IsNullOrWhiteSpace(_modeloDoProjeto)
                        ? _modeloDoProjeto
                        : (this.cmbModelo.Text ?? "").Trim();
                    string listaModelos = string.Join("\n", modelos.Select(
                        m => "  • " + m.Modelo + ": " + m.Pecas + " peça(s)"));

                    destino = FrmEntradaDeTexto.Mostrar(this, "Trocar o modelo das peças",
                        "Modelos encontrados " + escopo + ":\n" + listaModelos + "\n\nPassar todas as peças para o modelo:",
                        destino);
                    // null means the user cancelled. A blank target also quits without renaming.
                    if (destino == null) return;
                    destino = destino.Trim();
                    if (destino.Length == 0) return;

                    var paraTrocar = modelos
                        .Where(m => !string.Equals(m.Modelo, destino, StringComparison.Ordinal)).ToList();
                    if (paraTrocar.Count == 0)
                    {
                        Mensagem.Show(this, "Todas as peças " + escopo + " já são do modelo \"" + destino + "\".",
                            "Trocar o modelo", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    string aviso = string.Join("\n", paraTrocar.Select(m => "  • " + m.Modelo + " (" + m.Pecas + " peça(s))"));
                    if (Mensagem.Show(this,
                        "Renomear para \"" + destino + "\" as peças de:\n" + aviso
                        + "\n\nMuda só o nome (grupo, elementos, Tag e Tag de Nome). A ficha de cada peça não muda."
                        + " Ctrl+Z desfaz cada modelo.",
                        "Trocar o modelo", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        return;

                    var sb = new System.Text.StringBuilder();
                    bool algoTrocado = false;
                    foreach (var m in paraTrocar)
                    {
                        // Each source model is renamed in its own call. One failure does not stop
                        // the others, and the icon only shows a warning if none worked.
                        ResultadoNomeacao r = _nomeacaoService.TrocarModeloDasPecas(m.Modelo, destino);
                        algoTrocado |= r.Ok;
                        sb.AppendLine(r.Mensagem);
                        sb.AppendLine();
                    }
                    Mensagem.Show(this, sb.ToString().TrimEnd(), "Trocar o modelo",
                        MessageBoxButton.OK, algoTrocado ? MessageBoxImage.Information : MessageBoxImage.Warning);
                    LerSelecao(automatico: false);
                }
                catch (Exception ex)
                {
                    Mensagem.Erro(this, "Não foi possível trocar o modelo das peças.", ex);
                }
            });
        }

        #region Rotação no encaixe (opção da peça gravada nela + aplicada agora na seleção)
        private static readonly string[] OpcoesDeRotacao =
        {
            "Configuração geral",
            "Livre",
            "Segue o sentido do material"
        };

        #endregion

        // Mostra o que está gravado na ficha do objeto selecionado; se a leitura da ficha falhou, o
        // diagnóstico vem no fim.
        private void mnuDadosGravados_Click(object sender, RoutedEventArgs e)
        {
            Ocupado(() =>
            {
                try
                {
                // This reads again, without using _info, to show what is saved right now.
                DadosObjeto info = _nomeacaoService.ObterInformacoesObjeto();
                if (info == null)
                {
                    Mensagem.Show(this, "Nenhum objeto selecionado no Corel.", "BridaRix",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"Nome: {info.NomeAtual}");
                sb.AppendLine($"Classe: {(string.IsNullOrEmpty(info.Classe) ? "(vazio)" : info.Classe)}");
                sb.AppendLine($"Versão: {(string.IsNullOrEmpty(info.Versao) ? "(vazio)" : info.Versao)}");
                sb.AppendLine($"Identificador: {(string.IsNullOrEmpty(info.Hash) ? "(vazio)" : info.Hash)}");
                sb.AppendLine($"Peças por par: {(info.Agrupamento.HasValue ? info.Agrupamento.ToString() : "(vazio)")}");
                sb.AppendLine($"Tamanhos que atende: {info.AgrupamentoDaNumeracao?.Descrever() ?? "do projeto"}");
                sb.AppendLine($"Simetria: {(string.IsNullOrEmpty(info.Simetria) ? "(vazio)" : info.Simetria)}");
                sb.AppendLine($"Rotação no encaixe: {(info.Rotacao == null ? "configuração geral" : info.Rotacao.Descrever())}");
                // This diagnostic only appears when reading the sheet failed, so empty fields
                // above may come from that error.
                if (!string.IsNullOrEmpty(info.DiagnosticoObjectData))
                {
                    sb.AppendLine();
                    sb.AppendLine("Erro ao ler a ficha:");
                    sb.AppendLine(info.DiagnosticoObjectData);
                }

                Mensagem.Show(this, sb.ToString(), "Dados gravados na peça",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    Mensagem.Erro(this, "Não foi possível ler os dados gravados.", ex);
                }
            });
        }

        private void btnAtualizarInfo_Click(object sender, RoutedEventArgs e)
        {
            // The manual reread also runs inside Ocupado, so the watcher does not reread the same
            // selection right after it.
            Ocupado(() => LerSelecao(automatico: false));
        }

        private void btnAjuda_Click(object sender, RoutedEventArgs e)
        {
            AjudaDeContexto.Abrir(this);
        }

        private void btnSair_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
