/*
 * A WPF dialog for creating a project's record or editing an existing one. The static Criar and
 * Editar load the shared status list, the main-drawing rule and the project list through
 * CarregarListas. They then build the window with Cliente and Colecao suggestions, show it
 * modally, and return _resultado, which is null when nothing was saved. On save, LerCampos
 * validates the fields and builds a Projeto. Edits go to SalvarFicha with the timestamp taken when
 * the record was read, and a ConflitoDeGravacaoException lets the user overwrite, discard or keep
 * editing. MostrarDesenhoPrincipal and Agrupamento_Changed keep two informational lines current
 * while the user types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TelveLin;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Projetos;

namespace BridaRix
{
    public partial class FrmFichaDoProjeto : Window
    {
        /// <summary>
        /// Length limits passed to ValidarTextoLivre in LerCampos: 120 for Descrição, 60 for the
        /// other free-text fields.
        /// </summary>
        private const int TamanhoMaximoDescricao = 120;
        private const int TamanhoMaximoCurto = 60;

        // Primeiro item dos combos de numero: "nao preenchido".
        private const string SemNumeracao = "";

        private readonly IProjetosService _projetos;
        private readonly ProjetoEncontrado _editando; // null quando é um projeto novo
        /// <summary>
        /// Set by Editar through the object initializer, after the constructor has run, and sent to
        /// SalvarFicha for conflict detection.
        /// </summary>
        private DateTime _carimboDaLeitura;
        /// <summary>
        /// Stays null unless a create or save succeeds. Criar and Editar return it once the dialog
        /// closes.
        /// </summary>
        private ProjetoEncontrado _resultado;

        /// <summary>
        /// The order matters: the selected index plus one is the group size, so "De 3 em 3" at
        /// index 2 means 3.
        /// </summary>
        private static readonly List<string> OpcoesDeAgrupamento = new List<string> { "Individual", "De 2 em 2", "De 3 em 3", "De 4 em 4" };

        // Como se chama o desenho principal da peça.
        private readonly string _regraDoDesenho;

        private FrmFichaDoProjeto(IProjetosService projetos, ProjetoEncontrado editando,
            IList<string> status, IEnumerable<string> clientes, IEnumerable<string> colecoes, string regraDoDesenho = null)
        {
            InitializeComponent();
            OrdemAlfabeticaDosCombos.Fixar(cmbAgrupamento);
            LimitadorDeJanela.PrenderNaAreaDoCorel(this);

            _projetos = projetos;
            _editando = editando;
            // Falls back to a built-in rule when the shared configuration has none.
            _regraDoDesenho = string.IsNullOrWhiteSpace(regraDoDesenho) ? "{Modelo}_EscalaPreparada" : regraDoDesenho;

            // Keeps the main-drawing line in step with the model code as it is typed.
            txtModelo.TextChanged += (s, e) => MostrarDesenhoPrincipal();

            cmbCliente.ItemsSource = clientes.ToList();
            cmbColecao.ItemsSource = colecoes.ToList();

            // A blank entry followed by "14" to "47". The three combos share this one list.
            var numeros = new List<string> { SemNumeracao };
            for (int n = 14; n <= 47; n++)
                numeros.Add(n.ToString());

            cmbNumeracaoInicial.ItemsSource = numeros;
            cmbNumeracaoFinal.ItemsSource = numeros;
            cmbInicioDoAgrupamento.ItemsSource = numeros;
            cmbAgrupamento.ItemsSource = OpcoesDeAgrupamento;

            var listaStatus = status.ToList();
            var atual = editando?.Projeto;
            if (atual != null && !string.IsNullOrEmpty(atual.Status) && !listaStatus.Contains(atual.Status))
                listaStatus.Add(atual.Status); // mantém um status antigo, fora da lista atual, sem deixar o combo vazio

            cmbStatus.ItemsSource = listaStatus;

            if (atual == null)
            {
                Title = "Novo Projeto";
                btnSalvar.Content = "Criar";
                // A new project starts on the first status, or on none when the list is empty.
                cmbStatus.SelectedIndex = listaStatus.Count > 0 ? 0 : -1;
                txtResponsavel.Text = Environment.UserName;
                cmbNumeracaoInicial.SelectedIndex = 0;
                cmbNumeracaoFinal.SelectedIndex = 0;
                cmbAgrupamento.SelectedIndex = 0;
                cmbInicioDoAgrupamento.SelectedIndex = 0;
                txtInfo.Text = "O código do modelo vira o nome da pasta do projeto e não pode ser alterado depois. As subpastas configuradas são criadas automaticamente.";

                Loaded += (s, e) => txtModelo.Focus();
            }
            else
            {
                Title = "Ficha do Projeto - " + editando.Modelo;
                btnSalvar.Content = "Salvar";

                txtModelo.Text = editando.Modelo;
                txtModelo.IsReadOnly = true; // decisão: não renomear por aqui
                txtModelo.Opacity = 0.7;

                txtDescricao.Text = atual.Descricao;
                cmbCliente.Text = atual.Cliente ?? "";
                cmbColecao.Text = atual.Colecao ?? "";
                // Stored numbers are turned into strings to match the list entries. A null number
                // selects the blank entry.
                cmbNumeracaoInicial.SelectedItem = atual.NumeracaoInicial?.ToString() ?? SemNumeracao;
                cmbNumeracaoFinal.SelectedItem = atual.NumeracaoFinal?.ToString() ?? SemNumeracao;
                // Clamps the stored group size to a valid index. Null gives 1 and index 0, 3 gives
                // index 2, 9 is capped at 4 and gives index 3, and 0 gives index 0.
                cmbAgrupamento.SelectedIndex = Math.Max(0, Math.Min(OpcoesDeAgrupamento.Count, atual.AgrupamentoDaNumeracao ?? 1) - 1);
                cmbInicioDoAgrupamento.SelectedItem = atual.InicioDoAgrupamento?.ToString() ?? SemNumeracao;
                cmbStatus.SelectedItem = atual.Status;
                txtResponsavel.Text = atual.Responsavel;
                txtInfo.Text = "Criado por " + atual.CriadoPor + " em " + atual.CriadoEm
                    + (string.IsNullOrEmpty(atual.AlteradoPor) ? "" : "  ·  alterado por " + atual.AlteradoPor + " em " + atual.AlteradoEm);

                Loaded += (s, e) => txtDescricao.Focus();
            }

            // Run once after every field is filled, because TextChanged may not fire for a new,
            // empty model.
            MostrarDesenhoPrincipal();
        }

        /// <summary>
        /// Mostra o desenho principal: o marcado na ficha, ou o da regra quando ainda não foi marcado.
        /// </summary>
        private void MostrarDesenhoPrincipal()
        {
            // Returns without effect if the text block hasn't been created yet.
            if (txtDesenhoPrincipal == null)
                return;

            var projeto = _editando?.Projeto;
            var modelo = (txtModelo.Text ?? "").Trim();

            try
            {
                // Asks for the drawing path marked on the record. With no folder or record, as for
                // a new project, the rule is used instead.
                var marcado = DesenhoPrincipal.CaminhoDaFicha(_editando?.Pasta, projeto);

                if (marcado != null)
                {
                    // Shows the marked name, with a warning when that file doesn't exist on disk.
                    txtDesenhoPrincipal.Text = projeto.DesenhoPrincipal + (System.IO.File.Exists(marcado) ? "" : "  ⚠ não encontrado");
                    return;
                }

                var esperado = DesenhoPrincipal.NomeEsperado(_regraDoDesenho, modelo, projeto);
                // A blank model shows a dash. The hint about marking the drawing appears only for
                // an existing project.
                txtDesenhoPrincipal.Text = modelo.Length == 0
                    ? "—"
                    : "não marcado - pela regra: " + esperado + (projeto == null ? "" : "\n(marque ou renomeie em Projetos → \"Desenho principal...\")");
            }
            catch (Exception)
            {
                // Any failure in resolving the drawing leaves just a dash.
                txtDesenhoPrincipal.Text = "—";
            }
        }

        /// <summary>
        /// Abre a ficha para criar um projeto novo. Devolve o projeto já criado, ou null se cancelou.
        /// </summary>
        public static ProjetoEncontrado Criar(Window owner, IProjetosService projetos, IDiretorioDeTrabalhoService diretorio, IList<ProjetoEncontrado> existentes = null)
        {
            // If the configuration can't be loaded, the user has already been warned, and no
            // window opens.
            if (!CarregarListas(owner, projetos, diretorio, ref existentes, out var status, out var regraDoDesenho))
                return null;

            var janela = new FrmFichaDoProjeto(projetos, null, status, Distintos(existentes, p => p.Cliente), Distintos(existentes, p => p.Colecao), regraDoDesenho)
            {
                Owner = owner
            };

            AjudaDeContexto.Ligar(janela);
            janela.ShowDialog();
            return janela._resultado;
        }

        /// <summary>
        /// Abre a ficha de um projeto existente.
        /// </summary>
        public static ProjetoEncontrado Editar(Window owner, IProjetosService projetos, IDiretorioDeTrabalhoService diretorio, string pasta, IList<ProjetoEncontrado> existentes = null)
        {
            // When the read fails, Projeto comes back null and Erro holds the message.
            var projeto = projetos.LerProjeto(pasta, out var carimbo);

            if (projeto.Projeto == null)
            {
                var resposta = CaixaDeMensagem.Show(owner, projeto.Erro + "\n\nCriar uma ficha nova para esta pasta?",
                    "BridaRix", MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (resposta != MessageBoxResult.Yes)
                    return null;

                // A fresh record takes the folder name as its model and is stamped with the
                // current user and time.
                projeto.Projeto = new Domain.Projetos.Projeto { Modelo = projeto.NomeDaPasta, CriadoEm = Domain.Projetos.Projeto.Agora(), CriadoPor = Environment.UserName };
                // This is the timestamp SalvarFicha receives for the fresh record.
                carimbo = DateTime.MinValue;
            }

            // Loaded only after the read, so declining to create a new record skips the
            // configuration access.
            if (!CarregarListas(owner, projetos, diretorio, ref existentes, out var status, out var regraDoDesenho))
                return null;

            var janela = new FrmFichaDoProjeto(projetos, projeto, status, Distintos(existentes, p => p.Cliente), Distintos(existentes, p => p.Colecao), regraDoDesenho)
            {
                Owner = owner,
                _carimboDaLeitura = carimbo
            };

            AjudaDeContexto.Ligar(janela);
            janela.ShowDialog();
            return janela._resultado;
        }

        /// <summary>
        /// Lê da configuração compartilhada os status e a regra do desenho principal, e a lista de projetos quando
        /// ela não veio pronta. Se falhar, avisa e devolve false.
        /// </summary>
        private static bool CarregarListas(Window owner, IProjetosService projetos, IDiretorioDeTrabalhoService diretorio, ref IList<ProjetoEncontrado> existentes,
            out IList<string> status, out string regraDoDesenho)
        {
            status = null;
            regraDoDesenho = null;

            try
            {
                // The second output of the call is discarded.
                var config = diretorio.ObterConfiguracaoCompartilhada(out _);

                status = config.Status;
                regraDoDesenho = config.RegraDoDesenhoPrincipal;

                // The list is passed by ref, so a list loaded here comes back to the caller to
                // feed Distintos.
                if (existentes == null)
                    existentes = projetos.ListarProjetos();

                return true;
            }
            catch (Exception ex)
            {
                CaixaDeMensagem.Show(owner, ex.Message, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>
        /// Valores distintos de um campo - sugestões dos combos Cliente e Coleção. O combo continua aceitando valor novo.
        /// </summary>
        private static IEnumerable<string> Distintos(IEnumerable<ProjetoEncontrado> projetos, Func<ProjetoEncontrado, string> campo)
        {
            // Blank values are dropped, and values that differ only in case collapse to the first
            // one seen. For example, "ACME", "acme" and "" give just "ACME".
            return projetos
                .Select(campo)
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(v => v, StringComparer.CurrentCultureIgnoreCase);
        }

        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            // Invalid input shows the message and leaves the window open for correction.
            if (!LerCampos(out var dados, out var erro))
            {
                Mensagem.Show(this, erro, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            try
            {
                // A new project is created. An existing one goes through SalvarEdicao, and a false
                // result means the conflict dialog already decided what happens to the window.
                if (_editando == null)
                {
                    _resultado = _projetos.CriarProjeto(dados);
                }
                else if (!SalvarEdicao(dados, forcar: false))
                {
                    return; // conflito resolvido: ou voltou pra edição, ou descartou e fechou
                }

                // Closes the window only after a successful create or save, so _resultado is set.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // On any other error the window stays open. After a failed create, _resultado
                // stays null.
                Mensagem.Show(this, ex.Message, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private bool SalvarEdicao(Projeto dados, bool forcar)
        {
            try
            {
                // Passes the read timestamp. With forcar false, a change made since the read comes
                // back as ConflitoDeGravacaoException.
                _projetos.SalvarFicha(_editando.Pasta, dados, _carimboDaLeitura, forcar);

                // Reads the record again, so the caller gets the state as it was written.
                _resultado = _projetos.LerProjeto(_editando.Pasta, out _);

                return true;
            }
            catch (ConflitoDeGravacaoException ex)
            {
                // Falls back to generic wording when the exception carries no author or time.
                var quem = string.IsNullOrEmpty(ex.AlteradoPor) ? "outra pessoa" : ex.AlteradoPor;
                var quando = string.IsNullOrEmpty(ex.AlteradoEm) ? "" : " em " + ex.AlteradoEm;

                // "Salvar mesmo assim" sobrescreve a alteração de outra pessoa - só por escolha
                // do usuário, nunca automático. "Descartar" fecha sem gravar nada.
                var resposta = Mensagem.Show(this,
                    "Esta ficha foi alterada por " + quem + quando + ", depois que você a abriu.\n\n" +
                    "Sim - salvar mesmo assim (as alterações da outra pessoa serão perdidas)\n" +
                    "Não - descartar as suas alterações (feche e abra a ficha de novo para ver a versão atual)\n" +
                    "Cancelar - voltar à edição",
                    "BridaRix - Conflito", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);

                // Yes retries once with forcar true. Exceptions other than a conflict reach the
                // catch in btnSalvar_Click.
                if (resposta == MessageBoxResult.Yes)
                    return SalvarEdicao(dados, forcar: true);

                // No closes the window without a result.
                if (resposta == MessageBoxResult.No)
                    DialogResult = false;

                // Both No and Cancel end here, so the caller doesn't set DialogResult to true.
                return false;
            }
        }

        private bool LerCampos(out Projeto dados, out string erro)
        {
            dados = null;
            erro = null;

            var modelo = txtModelo.Text?.Trim();
            var descricao = txtDescricao.Text?.Trim();
            var cliente = cmbCliente.Text?.Trim();
            var colecao = cmbColecao.Text?.Trim();
            var responsavel = txtResponsavel.Text?.Trim();
            // Taken from SelectedItem, so only a status from the list can be chosen.
            var status = cmbStatus.SelectedItem as string;

            // Só o código do modelo vira nome de pasta e é obrigatório; os campos textuais são opcionais.
            if (_editando == null && !ValidacaoDeNomes.ValidarCodigoDoModelo(modelo, out erro))
                return false;

            // Each text field is checked in turn, and the first error stops the checks.
            if (!ValidacaoDeNomes.ValidarTextoLivre(descricao, TamanhoMaximoDescricao, "Descrição", out erro)) return false;
            if (!ValidacaoDeNomes.ValidarTextoLivre(cliente, TamanhoMaximoCurto, "Cliente", out erro)) return false;
            if (!ValidacaoDeNomes.ValidarTextoLivre(colecao, TamanhoMaximoCurto, "Coleção", out erro)) return false;
            if (!ValidacaoDeNomes.ValidarTextoLivre(responsavel, TamanhoMaximoCurto, "Responsável", out erro)) return false;

            if (string.IsNullOrEmpty(status))
            {
                erro = "Escolha um status.";
                return false;
            }

            var nIni = ParaNumero(cmbNumeracaoInicial.SelectedItem as string);
            var nFin = ParaNumero(cmbNumeracaoFinal.SelectedItem as string);

            // Os dois, ou nenhum.
            if (nIni.HasValue != nFin.HasValue)
            {
                erro = "Numeração: escolha o número inicial E o final (ou deixe os dois em branco).";
                return false;
            }

            // Both values exist at this point. For example, 40 to 36 is rejected, while 36 to 36
            // is allowed.
            if (nIni.HasValue && nIni.Value > nFin.Value)
            {
                erro = "Numeração: o número inicial não pode ser maior que o final.";
                return false;
            }

            // For an existing project, the loaded record is updated in place, so fields the form
            // doesn't show, such as the creation data, are kept.
            dados = _editando?.Projeto ?? new Domain.Projetos.Projeto();

            if (_editando == null)
                dados.Modelo = modelo;

            dados.Descricao = Vazio(descricao);
            dados.Cliente = Vazio(cliente);
            dados.Colecao = Vazio(colecao);
            dados.NumeracaoInicial = nIni;
            dados.NumeracaoFinal = nFin;
            var agrupamento = cmbAgrupamento.SelectedIndex + 1;
            // Index 0 ("Individual") gives 1, which is stored as null. The start number is kept
            // only when numbers are grouped; for example, "De 2 em 2" with the blank start gives
            // size 2 and start null.
            dados.AgrupamentoDaNumeracao = agrupamento > 1 ? agrupamento : (int?)null;
            dados.InicioDoAgrupamento = agrupamento > 1 ? ParaNumero(cmbInicioDoAgrupamento.SelectedItem as string) : null;
            dados.Status = status;
            dados.Responsavel = Vazio(responsavel);

            return true;
        }

        /// <summary>A troca de agrupamento - reflete na linha que resume a numeração e liga/desliga o início do agrupamento.</summary>
        private void Agrupamento_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (cmbAgrupamento == null || cmbInicioDoAgrupamento == null || txtGruposDaNumeracao == null)
                return; // o evento pode disparar antes dos campos existirem.

            // A missing selection (-1) counts as 1, that is, not grouped.
            var agrupamento = Math.Max(1, cmbAgrupamento.SelectedIndex + 1);
            var agrupado = agrupamento > 1;

            cmbInicioDoAgrupamento.IsEnabled = agrupado;
            lblInicioDoAgrupamento.Opacity = agrupado ? 1 : 0.5;

            var nIni = ParaNumero(cmbNumeracaoInicial?.SelectedItem as string);
            var nFin = ParaNumero(cmbNumeracaoFinal?.SelectedItem as string);
            // The group start comes from its own combo, else from the initial number, else 34. For
            // example, size 2 with a blank start and initial 36 starts grouping at 36.
            var grupo = new AgrupamentoDeNumeracao(agrupamento, ParaNumero(cmbInicioDoAgrupamento.SelectedItem as string) ?? nIni ?? 34);

            txtGruposDaNumeracao.Text = agrupado
                ? "Grupos: " + grupo.DescreverFaixa(nIni, nFin) + ". Basta desenhar a peça em um número de cada grupo."
                : "Cada número usa a peça desenhada no próprio número.";
        }

        private static int? ParaNumero(string texto)
        {
            // "36" gives 36. The blank entry or null gives null.
            return int.TryParse(texto, out int valor) ? valor : (int?)null;
        }

        private static string Vazio(string texto)
        {
            // Blank text is stored as null, so empty fields are saved as absent.
            return string.IsNullOrWhiteSpace(texto) ? null : texto;
        }
    }
}
