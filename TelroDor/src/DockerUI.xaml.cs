using Corel.Interop.VGCore;
using TelveLin;
using QuanoLia;
using System;
using System.Windows;
using System.Windows.Controls;

namespace TelroDor
{
	public partial class DockerUI : UserControl
	{
		/// <summary>
		/// Module key for every license call; the check, the renewal and the license panel must all
		/// use the same value.
		/// </summary>
		private const string Modulo = "Montagens";
		private Corel.Interop.VGCore.Application corelApp;

		/// <summary>
		/// Instância do CorelDRAW recebida pelo docker (null enquanto não houver uma válida).
		/// Exposta como STATIC para as outras telas.
		/// </summary>
		public static Corel.Interop.VGCore.Application CorelApp { get; private set; }

		public DockerUI( object app )
		{
			try
			{
				this.InitializeComponent();
				corelApp = app as Corel.Interop.VGCore.Application;
				if( corelApp == null )
				{
					MessageBox.Show( "Erro ao inicializar o IS Montagens: não recebi uma instância válida do CorelDRAW.", "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Error );
					return;
				}
				// Set only after the cast succeeds, so the other views see null until a valid
				// instance arrives.
				CorelApp = corelApp; //docker dockou: existe instância válida do Corel

				//Tenta renovar a licença em segundo plano, se necessário.
				GerenciadorDeLicenca.RenovarEmSegundoPlanoSeNecessario( Modulo );

				//Licença liberada: abre a Montagem; senão mostra a aba "Licença".
				if( GerenciadorDeLicenca.Liberado( Modulo ) )
				{
					// The Corel instance is sent as navigation extra data for the loaded page.
					ContainerAbas.Navigate( new Uri( "MontagemView.xaml", UriKind.Relative ), corelApp );
				}//if
				else
				{
					MostrarAbaLicenca();
				}//else
			}
			catch( Exception erro )
			{
				MessageBox.Show( "Erro ao inicializar o IS Montagens:\n" + erro.Message, "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Error );
			}//try-catch
		}//construtor

		private void TabControl_SelectionChanged( object sender, SelectionChangedEventArgs e )
		{
			try
			{
				Uri proximaAba = null;

				if( e.Source is TabControl tabControl )
				{
					if( tabControl.SelectedItem is TabItem tabItem )
					{
						string header = tabItem.Header.ToString();

						// The license tab is handled before the license check, so it stays
						// reachable after the license expires.
						if( tabItem == AbaLicenca )
						{
							//O usuário pode entrar nesta aba para ver os dados, recadastrar ou renovar a licença.
							ContainerAbas.Navigate( new PainelLicenca( Modulo ) );
							return;
						}//if

						//Bloqueia as abas se a licença vencer com o docker aberto.
						if( header == "Montagem" || header == "Config" )
						{
							if( !GerenciadorDeLicenca.Liberado( Modulo ) )
							{
								// Deferred, because changing SelectedItem inside its own
								// SelectionChanged handler would re-enter this handler mid-change.
								Dispatcher.BeginInvoke( new Action( MostrarAbaLicenca ) );
								return;
							}//if
						}//if

						if( tabItem.Header.ToString() == "Montagem" ) proximaAba = new Uri( "MontagemView.xaml", UriKind.Relative );
						if( tabItem.Header.ToString() == "Sobre" ) proximaAba = new Uri( "SobreView.xaml", UriKind.Relative );
						if( tabItem.Header.ToString() == "Ajuda" ) proximaAba = new Uri( "AjudaView.xaml", UriKind.Relative );
						if( tabItem.Header.ToString() == "Config" ) proximaAba = new Uri( "ConfigView.xaml", UriKind.Relative );

						if( proximaAba != null )
						{
							ContainerAbas.Source = proximaAba;
							ContainerAbas.Navigate( ContainerAbas.Source, corelApp );
						}//if
					}//if
				}//if
			}
			catch( Exception erro )
			{
				MessageBox.Show( "Erro ao trocar de aba:\n" + erro.Message, "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Error );
			}//try-catch
		}//fim do método TabControl_SelectionChanged

		private void MostrarAbaLicenca()
		{
			try
			{
				// Selecting a tab that is already selected raises no SelectionChanged, so the
				// panel is navigated to directly.
				if( Abas.SelectedItem == AbaLicenca )
				{
					ContainerAbas.Navigate( new PainelLicenca( Modulo ) );
				}//if
				else
				{
					Abas.SelectedItem = AbaLicenca;
				}//else
			}
			catch( Exception erro )
			{
				MessageBox.Show( "Erro ao abrir a aba Licença:\n" + erro.Message, "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Error );
			}//try-catch
		}//fim do método MostrarAbaLicenca
	}//fim da classe
}//fim do espaços de nomes
