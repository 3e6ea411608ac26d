/*
 * Holds this computer's working directory path, serialized as local JSON.
 */
namespace BridaRix.Domain.Projetos
{
    public class ConfiguracaoLocalDeProjetosModel
    {
        public string CaminhoDoDiretorioDeTrabalho { get; set; }
    }
}
