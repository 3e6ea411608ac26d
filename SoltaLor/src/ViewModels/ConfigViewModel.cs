using System;
using System.Windows.Forms;
using SoltaLor.Helpers;
using SoltaLor.Services.Interfaces;

namespace SoltaLor.ViewModels
{
    /// <summary>
    /// ViewModel da tela de Configuração. Controla os botões da esquerda:
    /// abrir a Central de Cadastros, gerar backup e restaurar backup.
    /// </summary>
    public class ConfigViewModel
    {
        private readonly IBackupService _backupService;

        // --- Comandos ---
        public System.Windows.Input.ICommand BtnAbrirCadastrosCommand { get; }
        public System.Windows.Input.ICommand BtnFazerBackupCommand { get; }
        public System.Windows.Input.ICommand BtnRestaurarBackupCommand { get; }

        /// <summary>
        /// Construtor que recebe o BackupService via Inversão de Controle (mesmo padrão dos outros ViewModels).
        /// </summary>
        public ConfigViewModel(IBackupService backupService)
        {
            // The null check here makes a missing backup service fail when the screen is built
            // rather than on the first backup or restore click.
            _backupService = backupService ?? throw new ArgumentNullException(nameof(backupService));

            // Envia o método pro RelayCommand — que o executa quando o botão for clicado.
            BtnAbrirCadastrosCommand = new RelayCommand(ExecutarAbrirCadastros);
            BtnFazerBackupCommand = new RelayCommand(ExecutarFazerBackup);
            BtnRestaurarBackupCommand = new RelayCommand(ExecutarRestaurarBackup);
        }

        private void ExecutarAbrirCadastros()
        {
            // Abre a janela de Central de Cadastros (configuração do sistema).
            DialogManager.AbrirCentralDeCadastros();
        }

        private void ExecutarFazerBackup()
        {
            // Abre o seletor de pasta do Windows (System.Windows.Forms) pro usuário escolher onde salvar o backup.
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Escolha a pasta onde o backup será salvo";

                // A cancelled or closed picker returns something other than OK, so no backup is
                // written and no path is passed on.
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    // SelectedPath is the folder the user chose; building the archive inside it is
                    // left to the backup service.
                    _backupService.CriarBackup(dialog.SelectedPath);
                }
            }
        }

        private void ExecutarRestaurarBackup()
        {
            // Abre o seletor de arquivo do Windows limitado a arquivos .zip (backups).
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Escolha o arquivo de backup pra restaurar";
                // The second filter entry lets the user pick a file with any extension, so
                // RestaurarBackup can receive a path that is not a .zip.
                dialog.Filter = "Arquivos de Backup (*.zip)|*.zip|Todos os arquivos (*.*)|*.*";

                // Cancelling the file picker ends the restore here, before any question is shown
                // to the user.
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    // Confirmação forte antes de apagar cadastros atuais — operação irreversível se não houver outro backup.
                    System.Windows.MessageBoxResult confirmar = DialogManager.ShowQuestion(
                        "Isso vai SUBSTITUIR todos os cadastros e paletas de cores atuais pelos dados desse backup.\n\n" +
                        "Um backup de segurança do estado atual será feito automaticamente antes, mas essa ação ainda " +
                        "assim não deve ser tomada às pressas.\n\n" +
                        "Deseja continuar?",
                        "IS Studio");

                    // Only an explicit Yes goes on; No or closing the message box leaves the
                    // current data untouched.
                    if (confirmar == System.Windows.MessageBoxResult.Yes)
                    {
                        // FileName is the full path of the chosen file, and the service receives
                        // it as picked.
                        _backupService.RestaurarBackup(dialog.FileName);
                    }
                }
            }
        }
    }
}
