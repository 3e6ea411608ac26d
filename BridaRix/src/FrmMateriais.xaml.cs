/*
 * Shows the materials register in an editable grid and writes it back through IMateriaisService.
 * Carregar fetches the register with a stamp and turns each MaterialDeCorte into a LinhaDoMaterial
 * row. Salvar validates every row and rebuilds the list. It sends the list with that same stamp
 * and handles ConflitoDeGravacaoException by letting the operator force the save, reload or go
 * back to editing. The shared _alterado flag, set by grid edits and collection changes, decides
 * whether closing the window asks to save first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BridaRix.Application.Interfaces;
using TelveLin;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;

namespace BridaRix
{
    public partial class FrmMateriais : Window
    {
        /// <summary>
        /// Bound as the grid's ItemsSource; adding or removing rows here marks the window as
        /// changed.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<LinhaDoMaterial> _linhas =
            new System.Collections.ObjectModel.ObservableCollection<LinhaDoMaterial>();

        private readonly IMateriaisService _materiais;
        /// <summary>
        /// The register from the last Carregar; Salvar reuses it and replaces only Materiais, so
        /// its other data is sent back untouched.
        /// </summary>
        private CadastroDeMateriais _lido;
        /// <summary>
        /// Stamp returned by Obter and by each successful Salvar, passed back on the next save so
        /// the service can detect a conflicting write.
        /// </summary>
        private DateTime _carimbo;
        /// <summary>
        /// True when there are unsaved changes; Window_Closing only prompts when it is set.
        /// </summary>
        private bool _alterado;

        public FrmMateriais(IMateriaisService materiais)
        {
            InitializeComponent();
            LimitadorDeJanela.PrenderNaAreaDoCorel(this);

            _materiais = materiais ?? throw new ArgumentNullException(nameof(materiais));
            dgMateriais.ItemsSource = _linhas;
            // This also fires during Carregar's Clear and Add calls, which is why Carregar resets
            // the flag at its end.
            _linhas.CollectionChanged += (s, e) => { _alterado = true; };

            // Loading waits for the window to load, so the failure path can show its message owned
            // by this window and then close it.
            Loaded += (s, e) => Carregar();
        }

        private void Carregar()
        {
            try
            {
                _lido = _materiais.Obter(out _carimbo);
                _linhas.Clear();
                foreach (MaterialDeCorte m in _lido.Materiais)
                    _linhas.Add(LinhaDoMaterial.De(m));

                // Footer example: 3 rows, 1 pending, no AlteradoPor gives "3 material(is)  ·  ⚠ 1
                // a configurar".
                int pendentes = _linhas.Count(l => l.Pendente);
                txtRodape.Text = (string.IsNullOrEmpty(_lido.AlteradoPor)
                    ? $"{_linhas.Count} material(is)"
                    : $"{_linhas.Count} material(is)  ·  última alteração: {_lido.AlteradoPor} em {_lido.AlteradoEm}")
                    + (pendentes > 0 ? $"  ·  ⚠ {pendentes} a configurar" : "");
                // Must come after the rows are refilled, since every Add above set the flag
                // through CollectionChanged.
                _alterado = false;
            }
            catch (Exception ex)
            {
                Mensagem.Show(this, ex.Message, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Cleared before Close so Window_Closing does not ask to save a register that
                // never loaded.
                _alterado = false;
                Close();
            }
        }

        private void dgMateriais_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Set for any ending edit, cancelled ones included; only a committed edit counts as
            // the operator having checked the row.
            _alterado = true;
            if (e.EditAction == DataGridEditAction.Commit && e.Row.Item is LinhaDoMaterial l)
                l.Pendente = false; // o operador conferiu (largura, espaçamento, rotações)
        }

        private void btnConferido_Click(object sender, RoutedEventArgs e)
        {
            // Commits the row still being edited first, so its values and Pendente state are final
            // before the selection is read.
            dgMateriais.CommitEdit(DataGridEditingUnit.Row, true);
            // Only selected rows still pending count; selected rows that were already checked are
            // ignored.
            List<LinhaDoMaterial> pendentes = dgMateriais.SelectedItems.OfType<LinhaDoMaterial>()
                .Where(l => l.Pendente).ToList();
            if (pendentes.Count == 0)
            {
                txtRodape.Text = "Selecione as linhas em amarelo (a configurar) que já foram conferidas.";
                return;
            }
            foreach (LinhaDoMaterial l in pendentes)
                l.Pendente = false;

            _alterado = true;
            txtRodape.Text = $"{pendentes.Count} material(is) marcado(s) como conferido(s) - clique em Salvar.";
        }

        private void btnRemover_Click(object sender, RoutedEventArgs e)
        {
            dgMateriais.CommitEdit(DataGridEditingUnit.Row, true);
            // Copied with ToList because removing a row from _linhas also changes SelectedItems
            // while it is being enumerated.
            foreach (LinhaDoMaterial l in dgMateriais.SelectedItems.OfType<LinhaDoMaterial>().ToList())
                _linhas.Remove(l);
        }

        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            Salvar(forcar: false);
        }

        /// <summary>Valida e grava o cadastro. false = o operador ainda está lá (erro, conflito).</summary>
        private bool Salvar(bool forcar)
        {
            dgMateriais.CommitEdit(DataGridEditingUnit.Row, true);

            var lista = new List<MaterialDeCorte>();
            var codigos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Counts empty rows too, so the number in a message matches the row's position in the
            // grid: with row 1 filled, row 2 empty and row 3 invalid, the message says "Linha 3".
            int linha = 0;

            foreach (LinhaDoMaterial l in _linhas)
            {
                linha++;
                // Blank rows, such as the grid's new-item row, are dropped silently instead of
                // failing validation.
                if (l.EstaVazia)
                    continue;
                if (!l.TentarMontar(out MaterialDeCorte m, out string erro))
                {
                    Mensagem.Show(this, $"Linha {linha}: {erro}", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                // Codes are compared trimmed and ignoring case, so "AB" and " ab" are reported as
                // duplicates.
                if (!codigos.Add(m.Codigo))
                {
                    Mensagem.Show(this, $"Linha {linha}: o código {m.Codigo} aparece mais de uma vez.",
                        "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                lista.Add(m);
            }

            var cadastro = _lido ?? new CadastroDeMateriais();
            cadastro.Materiais = lista;

            try
            {
                // On success the new stamp replaces the old one, so a later save is checked
                // against this write.
                _carimbo = _materiais.Salvar(cadastro, _carimbo, forcar);
                _alterado = false;
                txtRodape.Text = $"{lista.Count} material(is) salvos.";
                return true;
            }
            catch (ConflitoDeGravacaoException ex)
            {
                string quem = string.IsNullOrEmpty(ex.AlteradoPor) ? "outra pessoa" : ex.AlteradoPor;
                MessageBoxResult escolha = Mensagem.Show(this,
                    $"O cadastro de materiais foi alterado por {quem} depois que esta janela foi aberta.\n\n" +
                    "Sim - salvar mesmo assim (as alterações da outra pessoa serão perdidas)\n" +
                    "Não - recarregar (as suas alterações serão perdidas)\n" +
                    "Cancelar - voltar à edição",
                    "BridaRix - Conflito", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);

                if (escolha == MessageBoxResult.Yes)
                    return Salvar(forcar: true);
                if (escolha == MessageBoxResult.No)
                    Carregar();
                return false;
            }
            catch (Exception ex)
            {
                Mensagem.Erro(this, "Não foi possível salvar.", ex);
                return false;
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_alterado)
                return;

            MessageBoxResult r = Mensagem.Show(this, "Salvar as alterações no cadastro de materiais?",
                "BridaRix", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (r == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
                return;
            }
            // Closing is blocked only when the save failed and changes are still pending; after a
            // reload from the conflict prompt _alterado is false and the window closes.
            if (r == MessageBoxResult.Yes && !Salvar(false) && _alterado)
                e.Cancel = true;
        }

        /// <summary>Uma linha do DataGrid = as propriedades de um MaterialDeCorte, como texto editável.</summary>
        public class LinhaDoMaterial : INotifyPropertyChanged
        {
            /// <summary>
            /// Raised only for Pendente and Situacao; the other properties are plain text the grid
            /// edits directly.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;

            public string Codigo { get; set; }
            public string Descricao { get; set; }
            /// <summary>Metro editável (1.3, 2.05) seria confuso; por isso milímetro mesmo.</summary>
            public double LarguraMm { get; set; }
            public double EspacamentoMm { get; set; } = 2;
            /// <summary>"0; 180" - os ângulos em que a peça pode ser rotacionada no encaixe.</summary>
            public string RotacoesTexto { get; set; } = MaterialDeCorte.RotacoesParaTexto(MaterialDeCorte.RotacoesPadrao());
            /// <summary>Quantas camadas de tecido o risco corta de uma vez (1 = sem enfesto).</summary>
            public int Camadas { get; set; } = 1;
            /// <summary>vazio = usa a ancoragem das Configurações.</summary>
            public double? AncoragemMm { get; set; }
            /// <summary>quantos rolos cabem no estoque - null/vazio = cobrem as camadas.</summary>
            public int? RolosDisponiveis { get; set; }
            public string Observacao { get; set; }

            /// <summary>Veio do PCP com os parâmetros-padrão - o operador ainda NÃO conferiu largura, espaçamento, rotações e camadas.</summary>
            private bool _pendente;
            /// <summary>
            /// Also notifies Situacao, which is computed from this flag, so the grid's status
            /// column refreshes with it.
            /// </summary>
            public bool Pendente
            {
                get => _pendente;
                set
                {
                    if (_pendente == value) return;
                    _pendente = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Pendente)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Situacao)));
                }
            }

            /// <summary>m / yd / cm... - leitura, o que veio do PCP; a largura digitada conta em mm.</summary>
            public string Unidade { get; set; }
            /// <summary>Leitura, para o operador saber de onde veio.</summary>
            public string ImportadoDe { get; set; }

            public string Situacao => Pendente ? "⚠ a configurar" : "";

            /// <summary>
            /// A row counts as empty only when code and description are blank and width is zero; a
            /// row holding only an observation is still skipped on save.
            /// </summary>
            public bool EstaVazia => string.IsNullOrWhiteSpace(Codigo)
                && string.IsNullOrWhiteSpace(Descricao)
                && LarguraMm == 0;

            /// <summary>Dica da linha: de onde o material foi importado do PCP.</summary>
            public string Dica
            {
                get
                {
                    if (Pendente)
                        return "Importado do PCP (" + ImportadoDe + ") com os valores padrão - confira largura, "
                             + "espaçamento, rotações e camadas.";
                    return string.IsNullOrEmpty(ImportadoDe) ? null : "Importado do PCP (" + ImportadoDe + ").";
                }
            }

            /// <summary>
            /// Camadas below 1 is raised to 1, so a stored 0 loads as 1 and passes the 1-to-50
            /// check in TentarMontar.
            /// </summary>
            public static LinhaDoMaterial De(MaterialDeCorte m)
            {
                return new LinhaDoMaterial
                {
                    Codigo = m.Codigo,
                    Descricao = m.Descricao,
                    LarguraMm = m.LarguraMm,
                    EspacamentoMm = m.EspacamentoMm,
                    RotacoesTexto = MaterialDeCorte.RotacoesParaTexto(m.RotacoesGraus),
                    Camadas = m.Camadas < 1 ? 1 : m.Camadas,
                    AncoragemMm = m.AncoragemMm,
                    RolosDisponiveis = m.RolosDisponiveis,
                    Observacao = m.Observacao,
                    Pendente = m.PendenteDeConfiguracao,
                    Unidade = m.Unidade,
                    ImportadoDe = m.ImportadoDe,
                };
            }

            /// <summary>
            /// Checks run in a fixed order and the first failure returns its message with material
            /// left null; nothing is built until every check passes.
            /// </summary>
            public bool TentarMontar(out MaterialDeCorte material, out string erro)
            {
                material = null;
                erro = null;

                if (string.IsNullOrWhiteSpace(Codigo)) { erro = "informe o código."; return false; }
                if (LarguraMm <= 0) { erro = "informe a largura útil em mm (ex.: 1380)."; return false; }
                if (EspacamentoMm < 0) { erro = "o espaçamento não pode ser negativo."; return false; }
                if (Camadas < 1 || Camadas > 50)
                { erro = $"camadas do enfesto: de 1 a {50} (1 = sem enfesto)."; return false; }
                // Empty anchoring is allowed; a value must be between 0 and 1000, so 1000 passes
                // and 1000.5 fails.
                if (AncoragemMm.HasValue
                    && (AncoragemMm.Value < 0 || AncoragemMm.Value > 1000))
                { erro = "ancoragem: de 0 a 1000 mm em cada ponta (vazio = a das Configurações)."; return false; }
                if (RolosDisponiveis.HasValue
                    && (RolosDisponiveis.Value < 1 || RolosDisponiveis.Value > 50))
                { erro = $"rolos no almoxarifado: de 1 a {50} (vazio = cobrem as camadas)."; return false; }
                // The parsed angles become RotacoesGraus; the text itself is not stored.
                if (!MaterialDeCorte.TentarLerRotacoes(RotacoesTexto, out System.Collections.Generic.List<double> angulos))
                { erro = "rotações inválidas - use ângulos de 0 a 359 separados por ponto e vírgula (ex.: 0; 180)."; return false; }

                // Text fields are trimmed and blank optional text becomes null; Pendente is kept,
                // so rows not yet checked are saved as still pending.
                material = new MaterialDeCorte
                {
                    Codigo = Codigo.Trim(),
                    Descricao = string.IsNullOrWhiteSpace(Descricao) ? null : Descricao.Trim(),
                    LarguraMm = LarguraMm,
                    EspacamentoMm = EspacamentoMm,
                    RotacoesGraus = angulos,
                    Camadas = Camadas,
                    AncoragemMm = AncoragemMm,
                    RolosDisponiveis = RolosDisponiveis,
                    Observacao = string.IsNullOrWhiteSpace(Observacao) ? null : Observacao.Trim(),
                    PendenteDeConfiguracao = Pendente,
                    Unidade = Unidade,
                    ImportadoDe = ImportadoDe,
                };
                return true;
            }
        }
    }
}
