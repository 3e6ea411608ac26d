/*
 * Help window for the offset tool whose text is built in code. The constructor loads the markup,
 * calls LimitadorDeJanela.PrenderNaAreaDoCorel, then fills a FlowDocument shown in rtbAjuda.
 * MontarConteudo calls Titulo, Corpo and Espaco, and each one appends one paragraph to _doc, so
 * the order of the calls is the reading order.
 */
using TelveLin;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace BridaRix
{
    public partial class FrmAjudaOffsets : Window
    {
        /// <summary>
        /// Shared by the three paragraph helpers; it must be assigned before any of them runs,
        /// because they append to it.
        /// </summary>
        private FlowDocument _doc;

        public FrmAjudaOffsets()
        {
            // Must come first because MontarConteudo reads rtbAjuda.
            InitializeComponent();
            LimitadorDeJanela.PrenderNaAreaDoCorel(this);
            MontarConteudo();
        }

        private void MontarConteudo()
        {
            // Assigning a new document replaces any content the markup gave rtbAjuda.
            _doc = new FlowDocument();
            rtbAjuda.Document = _doc;

            Titulo("Como usar a ferramenta Offset");
            Corpo("A ferramenta cria linhas paralelas (offsets/costuras) a partir de uma curva, com cantos arredondados opcionais e cor própria.");
            Espaco();

            Titulo("Fluxo de uso");
            Corpo("1. Selecione a curva que servirá de base. Se ela estiver dentro de um grupo, entre no grupo (Trazer para o foco) e selecione a curva.");
            Corpo("2. Preencha os campos de cada offset (veja abaixo).");
            Corpo("3. Clique em \"Aplicar\".");
            Corpo("4. Clique SOBRE o subpath que deseja usar como base. Ele piscará em vermelho por um instante para confirmar a escolha.");
            Corpo("5. Clique do LADO em que os offsets devem ser criados.");
            Espaco();

            Titulo("Campos (Costura 1 e Costura 2)");
            Corpo("Distância (mm): a que distância da curva base o offset é criado. Deixe a distância da Costura 2 em 0 para gerar apenas uma costura.");
            Corpo("Raio fillet (mm): raio de arredondamento dos cantos. Use 0 para cantos vivos (sem arredondar).");
            Corpo("Redução de nós (controle deslizante): reduz a quantidade de pontos da curva final, deixando-a mais leve. Valores maiores simplificam mais; se a forma começar a se distorcer, diminua.");
            Corpo("Botão de cor: abre a paleta do CorelDRAW. A cor escolhida é aplicada ao contorno daquela costura.");
            Espaco();

            Titulo("Dicas");
            Corpo("- As duas costuras partem da mesma curva base e do mesmo lado do clique.");
            Corpo("- Clique bem sobre a linha do subpath desejado para o programa identificar o correto.");
            Corpo("- Se a curva base tiver nome, a costura recebe \"Costura_\" + o nome; sem nome, recebe apenas \"Costura\".");
            Corpo("- Se a curva base estiver num grupo, as costuras entram no mesmo grupo.");
            Espaco();

            Titulo("Avisos");
            Corpo("- É preciso ter um documento aberto.");
            Corpo("- A seleção não pode ser um GRUPO inteiro: desagrupe (Ctrl+U) ou entre no grupo e selecione a curva.");
            Corpo("- Retângulos, elipses e texto são convertidos em curvas automaticamente.");
            Corpo("- Em curvas muito fechadas, o lado interno pode se sobrepor; ajuste a distância se necessário.");
        }

        /// <summary>
        /// Headings are size 14, bold and blue; the zero margin removes the default paragraph
        /// spacing, so blank lines come only from Espaco.
        /// </summary>
        private void Titulo(string texto)
        {
            var paragrafo = new Paragraph(new Run(texto))
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0, 90, 158)),
                Margin = new Thickness(0),
            };
            _doc.Blocks.Add(paragrafo);
        }

        /// <summary>
        /// Body lines are size 12, regular and black, also with zero margin, so consecutive lines
        /// sit tight.
        /// </summary>
        private void Corpo(string texto)
        {
            var paragrafo = new Paragraph(new Run(texto))
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                FontWeight = FontWeights.Normal,
                Foreground = Brushes.Black,
                Margin = new Thickness(0),
            };
            _doc.Blocks.Add(paragrafo);
        }

        private void Espaco()
        {
            // A single-space run with zero margin makes one blank line between sections.
            _doc.Blocks.Add(new Paragraph(new Run(" ")) { Margin = new Thickness(0) });
        }

        /// <summary>
        /// Only closes the window; nothing is saved.
        /// </summary>
        private void btnFechar_Click(object sender, RoutedEventArgs e) => Close();
    }
}
