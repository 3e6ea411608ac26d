using TelveLin;
using BridaRix.Domain;
using BridaRix.Domain.Consumo;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace BridaRix
{
    /// <summary>
    /// Editor de filtro de exportação.
    ///
    /// Aqui o usuário define o filtro inteiro: por padrão não exporta nada, ele liga os elementos que quer
    /// e dá a cor CMYK de cada um (cor fixa ou "Por diâmetro"). Mais duas tabelas: cores por diâmetro
    /// e cores por classe. Também escolhe o formato, a máquina, como sair com os textos e a tolerância.
    /// </summary>
    public partial class FrmFiltroExportacao : Window
    {
        private const string PeloFormato = "Pelo formato";
        private const string CorPadrao = "0,0,0,100";

        // Tolerância máxima aceita, em mm.
        private const double ToleranciaMaxima = 5.0;

        // Diâmetro máximo aceito na tabela, em mm.
        private const double DiametroMaximo = 100.0;
        private readonly HashSet<string> _nomesOcupados;
        private readonly ICorelAutomationService _corelAutomation;
        private readonly ObservableCollection<RegraDeElemento> _regras = new ObservableCollection<RegraDeElemento>();
        private readonly ObservableCollection<CorPorDiametro> _diametros;
        private readonly ObservableCollection<CorPorClasse> _classes;
        public FiltroDeExportacao Filtro { get; }

        /// <summary>
        /// - filtro: o filtro a editar (não pode ser nulo)
        /// - elementosConhecidos: viram as linhas da tabela de elementos
        /// - classesConhecidas: as classes que viram presets da lista suspensa, mas o usuário pode escrever novas
        /// - nomesOcupados: outros filtros já salvos (o nome não pode repetir)
        /// - corelAutomation: o diálogo de cor do Windows é aberto por ele (EscolherCorViaDialogoNativo)
        /// </summary>
        public FrmFiltroExportacao(FiltroDeExportacao filtro,
                                   IEnumerable<string> elementosConhecidos,
                                   IEnumerable<string> classesConhecidas,
                                   IEnumerable<string> nomesOcupados,
                                   ICorelAutomationService corelAutomation)
        {
            InitializeComponent();
            LimitadorDeJanela.PrenderNaAreaDoCorel(this);

            Filtro          = filtro ?? throw new ArgumentNullException(nameof(filtro));
            _corelAutomation = corelAutomation ?? throw new ArgumentNullException(nameof(corelAutomation));
            // Names clash ignoring case. If the caller's list holds this filter's own name, saving
            // it unchanged is refused.
            _nomesOcupados  = new HashSet<string>(nomesOcupados ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);

            // Linhas da lista = elementos conhecidos; os que ainda não estão no filtro entram desmarcados.
            var regrasSalvas = filtro.Elementos ?? new List<RegraDeElemento>();
            foreach (var nome in elementosConhecidos ?? Enumerable.Empty<string>())
            {
                // Known names match saved rules ignoring case, so a saved "Furo" fills the row for
                // "furo". The saved rule object itself becomes the row, and grid edits go straight
                // to that instance.
                var regra = regrasSalvas.FirstOrDefault(r => string.Equals(r.Elemento, nome, StringComparison.OrdinalIgnoreCase))
                            ?? new RegraDeElemento { Elemento = nome, Exportar = false, ModoCor = "Cor fixa", CorCmyk = CorPadrao };
                // Two known names that differ only in case would find the same saved rule. This
                // check keeps it from showing twice.
                if (!_regras.Contains(regra))
                    _regras.Add(regra);
            }
            // Regra salva de elemento que não está entre os conhecidos - fica na lista também
            foreach (var regra in regrasSalvas)
                if (!_regras.Contains(regra))
                    _regras.Add(regra);
            // The table starts sorted so the ordered insert in btnAdicionarDiametro_Click stays
            // correct.
            _diametros = new ObservableCollection<CorPorDiametro>(
                (filtro.Diametros ?? new List<CorPorDiametro>()).OrderBy(d => d.DiametroMm));

            txtNome.Text = filtro.Nome;
            cmbFormato.ItemsSource = FormatosDeExportacao.Todos;
            // A format not in the known list falls back to DXF.
            cmbFormato.SelectedItem = FormatosDeExportacao.Todos.Contains(filtro.Formato) ? filtro.Formato : "DXF";
            // "Pelo formato" é o padrão quando o filtro não tem máquina
            cmbMaquina.ItemsSource = new[] { PeloFormato }.Concat(MaquinasDeCorte.Todas).ToList();
            // A machine that doesn't normalize to a known one shows as "Pelo formato".
            cmbMaquina.SelectedItem = MaquinasDeCorte.Normalizar(filtro.Maquina) ?? PeloFormato;
            cmbTextosComo.ItemsSource = ModosDeTexto.Todos;
            // Any text mode other than Texto is shown as Curvas.
            cmbTextosComo.SelectedItem = filtro.TextosComo == ModosDeTexto.Texto
                ? ModosDeTexto.Texto : ModosDeTexto.Curvas;
            // A tolerance of zero or less shows 0.1 instead. It is written in the current culture,
            // and TentarLerNumero reads back either decimal mark.
            txtTolerancia.Text = (filtro.ToleranciaMm > 0 ? filtro.ToleranciaMm : 0.1).ToString("0.###", CultureInfo.CurrentCulture);
            // itemsource=_regras: cada linha é um elemento e edita flag, modo e cor dele
            dgElementos.ItemsSource = _regras;
            dgDiametros.ItemsSource = _diametros;
            _classes = new ObservableCollection<CorPorClasse>(filtro.Classes ?? new List<CorPorClasse>());
            dgClasses.ItemsSource   = _classes;
            cmbNovaClasse.ItemsSource = (classesConhecidas ?? Enumerable.Empty<string>()).ToList();
        }

        private void btnCorElemento_Click(object sender, RoutedEventArgs e)
        {
            // Each row button's DataContext is the row's item, which is how the clicked row is
            // found.
            if ((sender as FrameworkElement)?.DataContext is RegraDeElemento regra)
            {
                var cor = EscolherCor();
                if (cor != null) regra.CorCmyk = cor;
            }
        }

        private void btnCorDiametro_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is CorPorDiametro item)
            {
                var cor = EscolherCor();
                if (cor != null) item.CorCmyk = cor;
            }
        }

        /// <summary>Abre o diálogo nativo de cor do Windows.</summary>
        private string EscolherCor()
        {
            // The owner's Topmost value is saved here so finally can restore it even if the dialog
            // throws.
            var topmostOriginal = Owner?.Topmost == true;
            try
            {
                if (Owner != null) Owner.Topmost = false;   // senão o diálogo de cor pode ficar escondido atrás do dono
                // The dialog gets this window's handle as an int. EnsureHandle creates the handle
                // if the window has none yet.
                var hwndDono = new WindowInteropHelper(this).EnsureHandle().ToInt32();
                return _corelAutomation.EscolherCorViaDialogoNativo(hwndDono);
            }
            catch (Exception ex)
            {
                // Failure returns null, so callers treat it exactly like a cancelled choice.
                Mensagem.Erro(this, "Não foi possível abrir o diálogo de cor.", ex, null, "Filtro de Exportação");
                return null;
            }
            finally
            {
                if (Owner != null) Owner.Topmost = topmostOriginal;
                // This brings focus back to this window after the native dialog closes.
                Activate();
            }
        }

        private void btnAdicionarDiametro_Click(object sender, RoutedEventArgs e)
        {
            if (!TentarLerNumero(txtNovoDiametro.Text, out var diametro) || diametro <= 0 || diametro > DiametroMaximo)
            {
                Avisar($"Informe o diâmetro em mm (maior que 0 e até {DiametroMaximo}). Ex.: 1,5");
                txtNovoDiametro.Focus();
                return;
            }

            // Rounding to 3 decimals and comparing within 0.0005 makes values equal at three
            // decimals count as duplicates. For example, 1.5004 rounds to 1.5 and is refused if
            // 1.5 is already listed.
            diametro = Math.Round(diametro, 3);
            if (_diametros.Any(d => Math.Abs(d.DiametroMm - diametro) < 0.0005))
            {
                Avisar("Esse diâmetro já está na lista - clique na cor dele para trocar.");
                return;
            }

            var cor = EscolherCor();
            // Cancelling the colour leaves the typed diameter in the box for another try.
            if (cor == null) return;     // o diâmetro só entra na lista se o usuário escolher uma cor

            var item = new CorPorDiametro { DiametroMm = diametro, CorCmyk = cor };
            var posicao = 0;
            // This finds the first larger diameter, which keeps the list ascending. An equal value
            // can't reach here because of the duplicate check.
            while (posicao < _diametros.Count && _diametros[posicao].DiametroMm < diametro)
                posicao++;                            // a lista fica em ordem crescente de diâmetro
            _diametros.Insert(posicao, item);
            dgDiametros.SelectedItem = item;
            txtNovoDiametro.Clear();
        }

        private void btnCorClasse_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is CorPorClasse item)
            {
                var cor = EscolherCor();
                if (cor != null) item.CorCmyk = cor;
            }
        }

        private void btnAdicionarClasse_Click(object sender, RoutedEventArgs e)
        {
            // ComboBox editável: o texto pode ser digitado livremente ou puxado da lista de presets
            string classe = (cmbNovaClasse.Text ?? string.Empty).Trim();
            if (classe.Length == 0)
            {
                Avisar("Escolha ou digite a classe.");
                cmbNovaClasse.Focus();
                return;
            }
            // Classes are unique ignoring case, like filter names.
            if (_classes.Any(c => string.Equals(c.Classe, classe, StringComparison.OrdinalIgnoreCase)))
            {
                Avisar("Essa classe já está na lista - clique na cor dela para trocar.");
                return;
            }

            var cor = EscolherCor();
            if (cor == null) return;     // a classe só entra na lista se o usuário escolher uma cor

            var item = new CorPorClasse { Classe = classe, CorCmyk = cor };
            _classes.Add(item);
            dgClasses.SelectedItem = item;
            cmbNovaClasse.Text = string.Empty;
        }

        private void btnRemoverClasse_Click(object sender, RoutedEventArgs e)
        {
            if (dgClasses.SelectedItem is CorPorClasse item)
                _classes.Remove(item);
            else
                Avisar("Selecione na lista a classe a remover.");
        }

        private void btnRemoverDiametro_Click(object sender, RoutedEventArgs e)
        {
            if (dgDiametros.SelectedItem is CorPorDiametro item)
                _diametros.Remove(item);
            else
                Avisar("Selecione na lista o diâmetro a remover.");
        }

        private static bool TentarLerNumero(string texto, out double valor)
        {
            valor = 0;
            if (string.IsNullOrWhiteSpace(texto)) return false;
            // A comma is turned into a dot so "1,5" and "1.5" both read as 1.5 whatever the
            // culture. A value with a thousands separator, such as "1.234,5", becomes "1.234.5"
            // and fails.
            return double.TryParse(texto.Trim().Replace(',', '.'), NumberStyles.Float,
                                   CultureInfo.InvariantCulture, out valor);
        }

        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            var nome = (txtNome.Text ?? string.Empty).Trim();
            if (nome.Length == 0)
            {
                Avisar("Informe o nome do filtro.");
                txtNome.Focus();
                return;
            }
            if (_nomesOcupados.Contains(nome))
            {
                Avisar($"Já existe um filtro chamado \"{nome}\".");
                txtNome.Focus();
                return;
            }
            if (!TentarLerNumero(txtTolerancia.Text, out var tolerancia) || tolerancia <= 0 || tolerancia > ToleranciaMaxima)
            {
                Avisar($"Tolerância inválida - informe um valor em mm maior que 0 e até {ToleranciaMaxima}. Ex.: 0,1");
                txtTolerancia.Focus();
                return;
            }
            // Por padrão nada é exportado: sem nenhum elemento marcado o filtro não tem o que exportar
            if (!_regras.Any(r => r.Exportar))
            {
                Avisar("Marque pelo menos um elemento para exportar.");
                return;
            }
            // Only checked rules count. An unchecked "Por diâmetro" row does not require the
            // diameter table.
            if (_regras.Any(r => r.Exportar && r.ModoCor == "Por diâmetro") && _diametros.Count == 0)
            {
                Avisar("Há elemento em \"Por diâmetro\", mas a tabela de cores por diâmetro está vazia.");
                return;
            }
            // Cor vazia num elemento vira a cor padrão (preto CMYK)
            foreach (var r in _regras) if (string.IsNullOrWhiteSpace(r.CorCmyk)) r.CorCmyk = CorPadrao;

            // The filter is written only here, after all checks. Settings on this screen, such as
            // name, format and tolerance, are not written back on cancel.
            Filtro.Nome            = nome;
            Filtro.Formato         = cmbFormato.SelectedItem as string ?? "DXF";
            Filtro.Maquina         = MaquinasDeCorte.Normalizar(cmbMaquina.SelectedItem as string);
            Filtro.ToleranciaMm    = tolerancia;
            Filtro.TextosComo      = cmbTextosComo.SelectedItem as string ?? ModosDeTexto.Curvas;
            Filtro.Elementos       = _regras.ToList();
            // The diameter table is saved in ascending order even though inserts already keep it
            // sorted.
            Filtro.Diametros       = _diametros.OrderBy(d => d.DiametroMm).ToList();
            Filtro.Classes         = _classes.ToList();
            // Setting DialogResult closes the window and reports success to the caller of
            // ShowDialog.
            DialogResult = true;
        }

        private void Avisar(string mensagem) => Mensagem.Show(this, mensagem, "Filtro de Exportação",
                                                              MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
