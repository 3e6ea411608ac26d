using Corel.Interop.VGCore;
using BrineZo.Application;
using BrineZo.Domain;
using BrineZo.Presentation;
using TelroDor.Application.Nesting;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Window = System.Windows.Window;

namespace TelroDor
{
	/// <summary>Tela principal do IS Montagens: encaixe automático das peças selecionadas em chapas.</summary>
	public partial class MontagemView : UserControl
	{
		/// <summary>
		/// Null while no run exists; the cancel button uses a null-conditional call, so clicking it
		/// then does nothing.
		/// </summary>
		private CancellationTokenSource _cts;

		/// <summary>
		/// Lista de tamanhos predefinidos - recarregada ao abrir a view e depois de "Gerenciar tamanhos".
		/// </summary>
		private List<TamanhoDeChapaPredefinido> _tamanhosPredefinidos = new List<TamanhoDeChapaPredefinido>();

		/// <summary>Cronômetro da rodada em andamento - usado pra estimar tempo restante (ver AtualizarProgresso).</summary>
		private Stopwatch _cronometro;

		/// <summary>Relatório completo da última rodada, pro botão "Ver relatório completo" (ver MostrarTextoCopiavel).</summary>
		private string _ultimoRelatorioCompleto;

		public MontagemView()
		{
			try
			{
				this.InitializeComponent();
				// true fills the sheet size boxes from the saved defaults; only the first load
				// does this.
				this.CarregarConfiguracaoNaTela( true ); //mostra os parâmetros atualmente salvos
				this.CarregarTamanhosPredefinidos();
			}
			catch( Exception erro )
			{
				MessageBox.Show( "Erro ao inicializar a aba Montagem:\n" + erro.Message, "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Error );
			}
		}//fim do construtor

		private static ConfiguracaoDeNesting CarregarConfiguracaoNesting() =>
			new ConfiguracaoDeNestingService().Obter();

		/// <param name="atualizarChapa">true na carga inicial (preenche as caixas de tamanho da chapa); false quando
		/// só voltou da tela Configurações (não sobrescreve o que o usuário pode ter digitado ali antes).</param>
		private void CarregarConfiguracaoNaTela( bool atualizarChapa )
		{
			ConfiguracaoDeNesting cfg = CarregarConfiguracaoNesting();
			if( atualizarChapa )
			{
				// Invariant culture writes a dot separator, which LerNumero reads back.
				this.txtChapaLargura.Text = cfg.ChapaLarguraPadraoMm.ToString( System.Globalization.CultureInfo.InvariantCulture );
				this.txtChapaAltura.Text = cfg.ChapaAlturaPadraoMm.ToString( System.Globalization.CultureInfo.InvariantCulture );
			}//if
			// A null or empty rotation list is shown as 0° only, the same fallback as in
			// MontarConfiguracaoDaRodada.
			string rotacoesDescricao = cfg.RotacaoLivre
				? $"livre (passo {cfg.PassoRotacaoLivreGraus.ToString( "0.##", System.Globalization.CultureInfo.InvariantCulture )}°)"
				: $"{string.Join( ", ", ( cfg.RotacoesPermitidasGraus != null && cfg.RotacoesPermitidasGraus.Count > 0 ? cfg.RotacoesPermitidasGraus : new List<double> { 0 } ).Select( a => a.ToString( "0.##", System.Globalization.CultureInfo.InvariantCulture ) ) )}°";
			this.txtConfigResumo.Text =
				$"Espaçamento mínimo: {cfg.EspacamentoMinimoMm.ToString( "0.##", System.Globalization.CultureInfo.InvariantCulture )}mm. " +
				$"Rotações: {rotacoesDescricao}. " +
				$"Cavidades de outras peças: {( cfg.EncaixarEmCavidades ? "sim" : "não" )}.";
		}//fim de CarregarConfiguracaoNaTela

		/// <summary>
		/// Recarrega a lista de tamanhos predefinidos (ver TamanhoDeChapaPredefinidoService) e monta o ComboBox,
		/// voltando a seleção para o placeholder "(escolha...)" (índice 0).
		/// </summary>
		private void CarregarTamanhosPredefinidos()
		{
			this._tamanhosPredefinidos = new TamanhoDeChapaPredefinidoService().Listar();

			/*Remove o handler pra não disparar SelectionChanged (e sobrescrever os campos de tamanho) enquanto
			  repopula o ComboBox.*/
			this.cmbTamanhosPredefinidos.SelectionChanged -= this.cmbTamanhosPredefinidos_SelectionChanged;

			this.cmbTamanhosPredefinidos.Items.Clear();
			this.cmbTamanhosPredefinidos.Items.Add( "(escolha um tamanho predefinido...)" );
			foreach( TamanhoDeChapaPredefinido item in this._tamanhosPredefinidos )
				this.cmbTamanhosPredefinidos.Items.Add( FormatarTamanhoPredefinido( item ) );

			// Resetting to the placeholder while the handler is detached leaves the typed sheet
			// size untouched.
			this.cmbTamanhosPredefinidos.SelectedIndex = 0;
			this.cmbTamanhosPredefinidos.SelectionChanged += this.cmbTamanhosPredefinidos_SelectionChanged;
		}//fim de CarregarTamanhosPredefinidos

		private static string FormatarTamanhoPredefinido( TamanhoDeChapaPredefinido tamanho ) =>
			$"{tamanho.Nome} ({tamanho.LarguraMm.ToString( "0.##", System.Globalization.CultureInfo.InvariantCulture )} x {tamanho.AlturaMm.ToString( "0.##", System.Globalization.CultureInfo.InvariantCulture )} mm)";

		/// <summary>Usuário escolheu um tamanho da lista: preenche os campos de Largura/Altura da chapa.</summary>
		private void cmbTamanhosPredefinidos_SelectionChanged( object sender, SelectionChangedEventArgs e )
		{
			// The combo has one extra leading item, so the list index is one less than the combo
			// index.
			int indice = this.cmbTamanhosPredefinidos.SelectedIndex - 1; //índice 0 é o placeholder "(escolha...)".
			// Ignores the placeholder and any index outside the current list.
			if( indice < 0 || indice >= this._tamanhosPredefinidos.Count ) return;
			TamanhoDeChapaPredefinido tamanho = this._tamanhosPredefinidos[ indice ];
			this.txtChapaLargura.Text = tamanho.LarguraMm.ToString( System.Globalization.CultureInfo.InvariantCulture );
			this.txtChapaAltura.Text = tamanho.AlturaMm.ToString( System.Globalization.CultureInfo.InvariantCulture );
		}//fim de cmbTamanhosPredefinidos_SelectionChanged

		/// <summary>Abre o popup de cadastro/edição/exclusão dos tamanhos predefinidos (modal) e recarrega a lista ao fechar.</summary>
		private void btnGerenciarTamanhos_Click( object sender, RoutedEventArgs e )
		{
			var frm = new FrmTamanhosDeChapa( new TamanhoDeChapaPredefinidoService() );
			frm.Owner = Window.GetWindow( this );
			frm.ShowDialog();
			// Reloads even if nothing changed, which also resets the selection to the placeholder.
			this.CarregarTamanhosPredefinidos();
		}//fim de btnGerenciarTamanhos_Click

		/// <summary>
		/// Accepts a comma or a dot as the decimal separator: "1,5" gives 1.5. Input mixing both,
		/// such as "1.234,5", becomes "1.234.5" and fails. Returns false with 0 on null or empty
		/// text.
		/// </summary>
		private static bool LerNumero( string txt, out double valor )
		{
			valor = 0;
			if( string.IsNullOrEmpty( txt ) ) return false;
			string norm = txt.Replace( ",", "." );
			return double.TryParse( norm, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out valor );
		}//fim de LerNumero

		private void MostrarTextoCopiavel( string titulo, string conteudo )
		{
			var frm = new FrmTextoCopiavel( titulo, conteudo );
			frm.Owner = Window.GetWindow( this );
			frm.ShowDialog();
		}//fim de MostrarTextoCopiavel

		/// <summary>Abre o popup de parâmetros do encaixe automático (modal).</summary>
		private void btnConfigurar_Click( object sender, RoutedEventArgs e )
		{
			if( DockerUI.CorelApp == null )
			{
				MessageBox.Show( "Não foi possível conectar ao CorelDRAW.", "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Error );
				return;
			}//if
			var frm = new FrmConfiguracoesNesting( new ConfiguracaoDeNestingService() );
			frm.Owner = Window.GetWindow( this );
			frm.ShowDialog();
			//Atualiza o resumo dos parâmetros na tela.
			this.CarregarConfiguracaoNaTela( false );
		}//fim de btnConfigurar_Click

		/// <summary>
		/// Callback de progresso do encaixe: só a etapa de encaixe atualiza a barra e o texto (com estimativa de tempo restante).
		/// </summary>
		private void AtualizarProgresso( ProgressoNesting progresso )
		{
			// Other stages leave the bar and the text unchanged.
			if( progresso.Etapa != EtapaDoNesting.Calculando ) return;

			// Maximum is reset on every report, so the bar follows the stage's own total rather
			// than the one set when processing started.
			this.barraProgresso.Maximum = progresso.Total;
			this.barraProgresso.Value = progresso.PecaAtual;
			string descricaoEtapa = $"Peça {progresso.PecaAtual} de {progresso.Total}: {progresso.NomeDaPecaAtual}";
			string estimativa = this._cronometro is Stopwatch cronometro
				? EstimarTempoRestante( progresso.PecaAtual, progresso.Total, cronometro.Elapsed )
				: null;
			this.txtProgresso.Text = estimativa is null
				? descricaoEtapa
				: $"{descricaoEtapa}\nTempo restante estimado: {estimativa}";
		}//fim de AtualizarProgresso

		/// <summary>
		/// Estima (grosso) quanto tempo falta: considera que o custo da peça i é proporcional a i (somatório
		/// i*(i+1)/2) e extrapola pelas peças que faltam. null quando não há peça/total ou ainda é cedo demais
		/// (menos de 0,5s decorridos) pra fazer sentido.
		/// </summary>
		private static string EstimarTempoRestante( int pecaAtual, int total, TimeSpan decorrido )
		{
			// Too early, or nothing counted yet: no estimate. This also avoids dividing by zero
			// below.
			if( pecaAtual <= 0 || total <= 0 || decorrido.TotalSeconds < 0.5 ) return null;
			// Cost grows with the piece index. Piece 5 of 10 after 6s: spent cost 15, projected
			// cost 55, total 6 × 55 / 15 = 22s, so 16s remain.
			double custoJaGasto = pecaAtual * (pecaAtual + 1) / 2.0;
			double custoTotalProjetado = total * (total + 1) / 2.0;
			double segundosTotais = decorrido.TotalSeconds * (custoTotalProjetado / custoJaGasto);
			// Clamped to zero in case the current piece exceeds the total.
			double segundosRestantes = Math.Max( 0, segundosTotais - decorrido.TotalSeconds );
			return FormatarDuracao( TimeSpan.FromSeconds( segundosRestantes ) );
		}//fim de EstimarTempoRestante

		private static string FormatarDuracao( TimeSpan duracao )
		{
			// 90.5s gives "1 min 30s". Under a minute the value rounds up, so 0.2s gives "1s".
			if( duracao.TotalMinutes >= 1 ) return $"{(int)duracao.TotalMinutes} min {duracao.Seconds}s";
			return $"{Math.Ceiling( duracao.TotalSeconds )}s";
		}//fim de FormatarDuracao

		/// <summary>Liga/desliga o painel de progresso junto com o estado dos botões (trava "Configurar"/"Iniciar" enquanto processa).</summary>
		private void DefinirEstadoProcessando( bool processando, int totalPecas )
		{
			// Everything that could change the sheet or the settings is locked while a run is
			// active.
			this.btnIniciar.IsEnabled = !processando;
			this.btnCancelar.IsEnabled = processando;
			this.btnConfigurar.IsEnabled = !processando;
			this.btnGerenciarTamanhos.IsEnabled = !processando;
			this.cmbTamanhosPredefinidos.IsEnabled = !processando;
			this.painelProgresso.Visibility = processando ? Visibility.Visible : Visibility.Collapsed;
			if( processando )
			{
				this.barraProgresso.Maximum = totalPecas;
				this.barraProgresso.Value = 0;
				this.txtProgresso.Text = $"Preparando... (0 de {totalPecas})";
			}//if
		}//fim de DefinirEstadoProcessando

		/// <summary>
		/// Grava o relatório técnico completo em disco (pasta de dados do IS Montagens), com data e hora no topo.
		/// Erros de I/O são engolidos.
		/// </summary>
		private static void SalvarRelatorioEmLog( string conteudo )
		{
			try
			{
				// The same file name is used every run, so only the latest report is kept.
				string caminho = Path.Combine( Constants.ResolvedAssetsPath, "ultimo_relatorio_nesting.log" );
				File.WriteAllText( caminho, $"{DateTime.Now.ToString( "yyyy-MM-dd HH:mm:ss" , System.Globalization.CultureInfo.InvariantCulture)}{Environment.NewLine}{Environment.NewLine}{conteudo}" );
			}
			catch( Exception )
			{
				//Perder o log é aceitável.
			}//catch
		}//fim de SalvarRelatorioEmLog

		/// <summary>Botão "Ver relatório completo" (resultado da rodada): abre o relatório num popup copiável (FrmTextoCopiavel).</summary>
		private void btnVerRelatorio_Click( object sender, RoutedEventArgs e )
		{
			if( string.IsNullOrEmpty( this._ultimoRelatorioCompleto ) )
			{
				MessageBox.Show( "Nenhum relatório disponível ainda - rode o nesting primeiro.", "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Information );
				return;
			}//if
			this.MostrarTextoCopiavel( "IS Montagens — Relatório técnico", this._ultimoRelatorioCompleto );
		}//fim de btnVerRelatorio_Click

		/// <summary>
		/// Botão "Iniciar": extrai as peças selecionadas, encaixa em chapas (em segundo plano, com prévia ao vivo
		/// e cancelamento) e aplica o resultado no desenho. O relatório completo fica no botão "Ver relatório completo".
		/// </summary>
		private async void btnIniciar_Click( object sender, RoutedEventArgs e )
		{
			try
			{
				Corel.Interop.VGCore.Application app = DockerUI.CorelApp;
				if( app == null )
				{
					MessageBox.Show( "Não foi possível conectar ao CorelDRAW.", "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Error );
					return;
				}//if
				if( !QuanoLia.GerenciadorDeLicenca.Conferir( "Montagens" ) ) return;

				Document doc = app.ActiveDocument;
				if( doc == null )
				{
					MessageBox.Show( "Nenhum documento aberto.", "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Warning );
					return;
				}//if

				//Chapa: o combo de tamanhos predefinidos preenche as caixas, então vale o que está nelas.
				if( !LerNumero( this.txtChapaLargura.Text, out double largura ) || largura <= 0
					|| !LerNumero( this.txtChapaAltura.Text, out double altura ) || altura <= 0 )
				{
					MessageBox.Show( "Informe dimensões de chapa válidas (maiores que zero).", "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Warning );
					return;
				}//if
				RetanguloChapa chapaBase = new RetanguloChapa( largura, altura );
				ConfiguracaoDeNesting config = CarregarConfiguracaoNesting();

				ShapeRange selecao = app.ActiveSelectionRange;
				if( selecao == null || selecao.Count == 0 )
				{
					MessageBox.Show( "Selecione as peças a encaixar.", "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Warning );
					return;
				}//if

				//Extração (lê as curvas no Corel, na thread da interface) - cronometrada pro relatório.
				//O motor lê e aplica em polegadas (como o EncaixeNoCorelService do 006); a unidade do documento volta depois.
				cdrUnit unidadeAntes = doc.Unit;
				Stopwatch cronometroExtracao = Stopwatch.StartNew();
				ResultadoExtracao extracao;
				try
				{
					doc.Unit = cdrUnit.cdrInch;
					extracao = new ExtracaoDePecaService().ExtrairPecas( selecao, config.ToleranciaSimplificacaoMm );
				}
				finally
				{
					doc.Unit = unidadeAntes;
				}//try-finally
				cronometroExtracao.Stop();
				List<PecaParaEncaixe> pecas = extracao.Pecas;
				if( pecas.Count == 0 )
				{
					string avisos = extracao.Avisos.Count > 0 ? "\n\n" + string.Join( "\n", extracao.Avisos ) : string.Empty;
					MessageBox.Show( "Nenhuma peça encontrada na seleção." + avisos, "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Warning );
					return;
				}//if

				//Encaixe em segundo plano: a prévia e a barra recebem o progresso na thread da interface.
				this._cts = new CancellationTokenSource();
				CancellationToken cancelamento = this._cts.Token;
				this.DefinirEstadoProcessando( true, pecas.Count );
				this.previa.Limpar();
				IProgress<ProgressoNesting> progressoDaPrevia = this.previa.CriarProgresso();
				IProgress<ProgressoNesting> progresso = new Progress<ProgressoNesting>( p => { progressoDaPrevia.Report( p ); this.AtualizarProgresso( p ); } );
				this._cronometro = Stopwatch.StartNew();
				//O serviço de NFP guarda os contadores de desempenho que entram no relatório completo.
				ServicoDeNfp servicoNfp = new ServicoDeNfp();
				ResultadoNestingMultiplasChapas resultado;
				try
				{
					IOrquestradorDeMultiplasChapas orquestrador = new OrquestradorDeMultiplasChapas( new OtimizadorDeNestingFfd( servicoNfp ) );
					resultado = await Task.Run( () => orquestrador.Encaixar( pecas, chapaBase, config, progresso, cancelamento ) );
				}
				finally
				{
					this._cronometro.Stop();
					this._cts = null;
					this.DefinirEstadoProcessando( false, 0 );
					this.previa.Concluir();
				}//try-finally
				TimeSpan duracao = this._cronometro.Elapsed;

				ResultadoAplicacao aplicacao;
				try
				{
					doc.Unit = cdrUnit.cdrInch;
					aplicacao = AplicarResultado( resultado );
				}
				finally
				{
					doc.Unit = unidadeAntes;
				}//try-finally

				StringBuilder relatorio = new StringBuilder();
				relatorio.Append( MontarConfiguracaoDaRodada( config, chapaBase, pecas.Count, cronometroExtracao.Elapsed ) );
				relatorio.Append( MontarResumoDoCalculo( resultado, pecas.Count, chapaBase, duracao ) );
				if( extracao.Avisos.Count > 0 )
				{
					relatorio.AppendLine();
					relatorio.AppendLine( $"Avisos da leitura das peças ({extracao.Avisos.Count}):" );
					foreach( string aviso in extracao.Avisos ) relatorio.AppendLine( $"  - {aviso}" );
				}//if
				if( aplicacao.Erros.Count > 0 )
				{
					relatorio.AppendLine();
					relatorio.AppendLine( $"Erros ao aplicar ({aplicacao.Erros.Count}):" );
					foreach( string erro in aplicacao.Erros ) relatorio.AppendLine( $"  - {erro}" );
				}//if
				relatorio.AppendLine();
				relatorio.Append( servicoNfp.Diagnostico.GerarRelatorio() );
				this._ultimoRelatorioCompleto = relatorio.ToString();
				SalvarRelatorioEmLog( this._ultimoRelatorioCompleto );

				string resumoCurto = MontarResumoCurto( resultado, aplicacao, pecas.Count );
				this.txtResumoResultado.Text = resumoCurto;
				MessageBox.Show( resumoCurto, "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Information );
			}
			catch( Exception erro )
			{
				MessageBox.Show( "Erro ao encaixar as peças:\n" + erro.Message, "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Error );
			}//try-catch
		}//fim de btnIniciar_Click

		private void btnCancelar_Click( object sender, RoutedEventArgs e )
		{
			// Disabled at once; the run only stops when the running work observes the token.
			this.btnCancelar.IsEnabled = false;
			this._cts?.Cancel();
		}//fim de btnCancelar_Click

		private static ResultadoAplicacao AplicarResultado( ResultadoNestingMultiplasChapas resultado )
		{
			IAplicadorDeNesting aplicador = new AplicadorDeNestingCorel();
			// Each sheet goes with only its positioned pieces; pieces that fit nowhere are not
			// sent to the applier.
			List<ChapaParaAplicar> conteudos = resultado.Chapas
				.Select( c => new ChapaParaAplicar( c.Chapa, c.Resultado.Posicionadas ) )
				.ToList();
			return aplicador.AplicarMultiplasChapas( conteudos, 20 );
		}//fim de AplicarResultado

		/// <summary>
		/// Resumo em linguagem natural do cálculo: chapa usada, tempo total, peças encaixadas chapa a chapa
		/// e as que não couberam em nenhuma chapa.
		/// </summary>
		private static string MontarResumoDoCalculo( ResultadoNestingMultiplasChapas resultado, int totalPecas, RetanguloChapa chapaBase, TimeSpan duracao )
		{
			StringBuilder sb = new StringBuilder();
			int totalEncaixadas = 0;
			// The total is summed across all sheets, and it can be lower than totalPecas.
			foreach( ChapaComResultado c in resultado.Chapas ) totalEncaixadas += c.Resultado.Posicionadas.Count;

			sb.AppendLine( $"Chapa usada: {chapaBase.Largura.ToString( "0.##", System.Globalization.CultureInfo.InvariantCulture )} x {chapaBase.Altura.ToString( "0.##", System.Globalization.CultureInfo.InvariantCulture )} mm. Tempo total: {FormatarDuracao( duracao )}." );
			// A cancelled result still lists the sheets filled before the interruption.
			if( resultado.Cancelado )
			{
				sb.AppendLine( $"Cancelado. {totalEncaixadas} de {totalPecas} peça(s) já tinham sido encaixadas " +
					$"em {resultado.Chapas.Count} chapa(s) até a interrupção." );
			}//if
			else
			{
				sb.AppendLine( $"Encaixadas: {totalEncaixadas} de {totalPecas}, em {resultado.Chapas.Count} chapa(s)." );
			}//else
			for( int i = 0; i < resultado.Chapas.Count; i++ )
			{
				ChapaComResultado chapa = resultado.Chapas[ i ];
				sb.AppendLine();
				sb.AppendLine( $"Chapa {i + 1}: {chapa.Resultado.Posicionadas.Count} peça(s)." );
				foreach( PosicionamentoDePeca item in chapa.Resultado.Posicionadas )
					sb.AppendLine( $"  - {item.Peca.NomeParaLog}: ângulo {item.AnguloGraus.ToString( "0.##", System.Globalization.CultureInfo.InvariantCulture )}°" );
			}//for
			if( resultado.NaoEncaixadas.Count > 0 )
			{
				sb.AppendLine();
				sb.AppendLine( $"Não couberam em NENHUMA chapa ({resultado.NaoEncaixadas.Count}) - maiores que a própria chapa nesse tamanho/rotação:" );
				foreach( PecaParaEncaixe peca in resultado.NaoEncaixadas )
					sb.AppendLine( $"  - {peca.NomeParaLog}" );
			}//if
			return sb.ToString();
		}//fim de MontarResumoDoCalculo

		/// <summary>
		/// Cabeçalho de configuração da rodada para o relatório completo: tamanho da chapa, espaçamento,
		/// rotações, sentido do material, núcleos lógicos e tempo de extração.
		/// </summary>
		private static string MontarConfiguracaoDaRodada( ConfiguracaoDeNesting config, RetanguloChapa chapa, int qtdPecas, TimeSpan tempoExtracao )
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine( "--- Configuração desta rodada ---" );
			string rotacoes;
			if( config.RotacaoLivre )
			{
				// A non-positive step falls back to 15°, which avoids dividing by zero. The 1e-9
				// keeps exact divisors from rounding up: 15° gives 24 angles, and 7° gives 52
				// (51.43 rounded up).
				double passo = config.PassoRotacaoLivreGraus > 0 ? config.PassoRotacaoLivreGraus : 15.0;
				int qtd = (int)Math.Ceiling( 360.0 / passo - 1e-9 );
				rotacoes = $"livre, passo {passo.ToString( "0.##", System.Globalization.CultureInfo.InvariantCulture )}° ({qtd} ângulos por peça)";
			}//if
			else
			{
				// A null or empty list counts as 0° only, one angle per piece.
				var angulos = config.RotacoesPermitidasGraus != null && config.RotacoesPermitidasGraus.Count > 0 ? config.RotacoesPermitidasGraus : new List<double> { 0 };
				rotacoes = $"{string.Join( ", ", angulos.Select( a => a.ToString( "0.##", System.Globalization.CultureInfo.InvariantCulture ) ) )}° ({angulos.Count} ângulo(s) por peça)";
			}//else
			sb.AppendLine( $"Chapa: {chapa.Largura.ToString( "0.##", System.Globalization.CultureInfo.InvariantCulture )} x {chapa.Altura.ToString( "0.##", System.Globalization.CultureInfo.InvariantCulture )} mm. Peças selecionadas: {qtdPecas}." );
			sb.AppendLine( $"Espaçamento mínimo: {config.EspacamentoMinimoMm.ToString( "0.##", System.Globalization.CultureInfo.InvariantCulture )} mm. Tolerância de simplificação: {config.ToleranciaSimplificacaoMm.ToString( "0.###", System.Globalization.CultureInfo.InvariantCulture )} mm." );
			sb.AppendLine( $"Rotações (peças sem regra na Ficha): {rotacoes}. Encaixar em cavidades: {( config.EncaixarEmCavidades ? "sim" : "não" )}." );
			// Horizontal when the angle modulo 180 is within 1° of zero: 0, 180 and -0.5 are
			// horizontal; 90 and 179.5 are vertical.
			sb.AppendLine( $"Sentido do material na chapa: {(Math.Abs( config.SentidoDoMaterialGraus % 180.0 ) < 1 ? "horizontal" : "vertical")} (peças com \"segue o sentido\" na Ficha alinham a seta de fio com ele)." );
			sb.AppendLine( $"Núcleos lógicos do PC: {Environment.ProcessorCount}. Leitura das curvas no Corel (extração): {tempoExtracao.TotalSeconds.ToString( "0.0", System.Globalization.CultureInfo.InvariantCulture )}s." );
			sb.AppendLine();
			return sb.ToString();
		}//fim de MontarConfiguracaoDaRodada

		/// <summary>Resumo CURTO mostrado no popup de resultado - o relatório completo fica no botão "Ver relatório completo".</summary>
		private static string MontarResumoCurto( ResultadoNestingMultiplasChapas resultadoNesting, ResultadoAplicacao resultadoAplicacao, int totalPecas )
		{
			StringBuilder sb = new StringBuilder();
			// Counts come from the applier, so pieces that failed to apply are not counted here
			// even if they were placed.
			sb.Append( $"Concluído: {resultadoAplicacao.Aplicadas} de {totalPecas} peça(s) aplicada(s) em {resultadoNesting.Chapas.Count} chapa(s)." );
			if( resultadoNesting.NaoEncaixadas.Count > 0 ) sb.Append( $" {resultadoNesting.NaoEncaixadas.Count} peça(s) não couberam em nenhuma chapa." );
			if( resultadoAplicacao.Erros.Count > 0 ) sb.Append( $" {resultadoAplicacao.Erros.Count} erro(s) ao aplicar - veja o relatório técnico." );
			sb.Append( " Um retângulo de referência foi desenhado por chapa - meça-o no Corel pra conferir a escala." );
			sb.Append( " Relatório técnico completo (furos, peça a peça, desempenho) disponível no botão abaixo." );
			return sb.ToString();
		}//fim de MontarResumoCurto
	}//fim da classe
}//fim do espaços de nomes
