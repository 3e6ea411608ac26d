/*
 * Window for editing cutting speeds per machine, with per-material exceptions. When the window
 * loads, Carregar reads the configuration and its timestamp from the service, or falls back to
 * defaults, and binds the machine list and an observable copy of the exceptions to the two grids.
 * Salvar commits pending grid edits, rejects non-positive speeds, fills missing descriptions from
 * the materials catalog and saves using the timestamp from the last read. If the save reports a
 * conflict, the user can overwrite, reload or go back to editing.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

using BridaRix.Application;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;

namespace BridaRix
{
	/// <summary>
	/// Tabela de velocidades de corte: de cada máquina e, por exceção, de cada material.
	/// </summary>
	public partial class FrmVelocidadesDeCorte : Window
	{
		private readonly TemposDeCorteService _servico;
		private readonly IMateriaisService _materiais;

		private ConfiguracaoDosTemposDeCorte _config;
		/// <summary>
		/// Timestamp from the last successful read or save, passed back on save. It is MinValue
		/// after a failed read.
		/// </summary>
		private DateTime _carimbo;
		/// <summary>
		/// Rows added or removed in the grid are tracked here and copied into _config.Materiais
		/// only when saving.
		/// </summary>
		private ObservableCollection<VelocidadePorMaterial> _excecoes;

		public FrmVelocidadesDeCorte(IDiretorioDeTrabalhoService diretorio)
		{
			InitializeComponent();
			_servico = new TemposDeCorteService(diretorio);
			_materiais = new MateriaisService(diretorio);
			colMaquinaDoMaterial.ItemsSource = new[] { "Laser", "Mesa" };
			Loaded += (s, e) => Carregar();
		}

		private void Carregar()
		{
			try { _config = _servico.Obter(out _carimbo); }
			catch (InvalidOperationException ex)
			{
				Mensagem.Erro(this, "Não foi possível ler as velocidades de corte.", ex,
					"Confira o diretório de trabalho (Config → Configurar Projetos). A tela abre com os valores padrão.", "BridaRix");
				// A failed read still opens the window with default values instead of closing it.
				_config = ConfiguracaoDosTemposDeCorte.Padrao();
				_carimbo = DateTime.MinValue;
			}
			dgMaquinas.ItemsSource = _config.Maquinas;
			_excecoes = new ObservableCollection<VelocidadePorMaterial>(_config.Materiais);
			dgMateriais.ItemsSource = _excecoes;
			txtInfo.Text = _servico.Configurado()
				? (string.IsNullOrEmpty(_config.AlteradoPor) ? "" : "Alterado por " + _config.AlteradoPor + " em " + _config.AlteradoEm)
				: "Ainda não configurado - estes são valores de partida. Ajuste com o tempo real de um corte e salve.";
		}

		private void btnSalvar_Click(object sender, RoutedEventArgs e) { Salvar(false); }

		private void Salvar(bool forcar)
		{
			// In a WPF DataGrid, the first CommitEdit commits the current cell and the second
			// commits its row, so both are needed for the last edit to reach the objects.
			dgMaquinas.CommitEdit();
			dgMaquinas.CommitEdit();
			dgMateriais.CommitEdit();
			dgMateriais.CommitEdit();

			// Velocidade zero ou negativa não deixa salvar.
			var erroMaquina = _config.Maquinas.FirstOrDefault(m => m.VelocidadeDeCorteMmS <= 0 || m.VelocidadeDeDeslocamentoMmS <= 0);
			if (erroMaquina != null)
			{
				Mensagem.Show(this, erroMaquina.Maquina + ": as velocidades de corte e de deslocamento precisam ser maiores que zero.",
					Title, MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}
			// Rows with a blank code are not validated, so an empty new row does not block saving.
			var erroMaterial = _excecoes.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Codigo) && x.VelocidadeDeCorteMmS <= 0);
			if (erroMaterial != null)
			{
				Mensagem.Show(this, "Material " + erroMaterial.Codigo + ": informe a velocidade de corte (mm/s).",
					Title, MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			PreencherDescricoes();
			_config.Materiais = _excecoes.ToList();

			try
			{
				// A successful save stores the new timestamp and closes the window.
				_carimbo = _servico.Salvar(_config, _carimbo, forcar);
				Close();
			}
			catch (ConflitoDeGravacaoException ex)
			{
				var outro = string.IsNullOrEmpty(ex.AlteradoPor) ? "outra pessoa" : ex.AlteradoPor;
				var r = Mensagem.Show(this,
					"As velocidades de corte foram alteradas por " + outro + " depois que esta janela foi aberta.\n\n" +
					"Sim - salvar mesmo assim (as alterações da outra pessoa serão perdidas)\n" +
					"Não - recarregar (as suas alterações serão perdidas)\n" +
					"Cancelar - voltar à edição",
					"BridaRix - Conflito", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
				// Yes calls Salvar again with forcar true. No reloads and discards the local
				// edits. Cancel leaves the edits in place.
				if (r == MessageBoxResult.Yes) Salvar(true);
				else if (r == MessageBoxResult.No) Carregar();
			}
			catch (Exception ex)
			{
				Mensagem.Erro(this, "Não foi possível salvar as velocidades de corte.", ex,
					"Confira se o diretório de trabalho está acessível e tente de novo.", "BridaRix");
			}
		}

		/// <summary>Descrição a partir do cadastro de materiais - ninguém digita duas vezes.</summary>
		private void PreencherDescricoes()
		{
			// Returns early so the catalog is only read when some row has a code but no
			// description. A code that is not found in the catalog leaves Descricao null.
			if (!_excecoes.Any(x => string.IsNullOrWhiteSpace(x.Descricao) && !string.IsNullOrWhiteSpace(x.Codigo))) return;
			try
			{
				System.DateTime carimbo;
				var cadastro = _materiais.Obter(out carimbo);
				foreach (var x in _excecoes.Where(x => string.IsNullOrWhiteSpace(x.Descricao) && !string.IsNullOrWhiteSpace(x.Codigo)))
					x.Descricao = cadastro.Buscar(x.Codigo.Trim())?.Descricao;
			}
			catch (InvalidOperationException) { /* cadastro de materiais indisponível: segue sem descrição */ }
		}
	}
}
