namespace BridaRix
{
    /// <summary>
    /// O CorelDRAW que abriu o docker, para os serviços que o pegam sozinhos. É o mesmo que
    /// DockerUI.CorelApp guarda, sem que o serviço precise conhecer a janela do docker.
    /// </summary>
    public static class CorelApplicationProvider
    {
        /// <summary>Definido pelo DockerUI ao abrir; null enquanto nenhum docker abriu.</summary>
        public static Corel.Interop.VGCore.Application Instance { get; internal set; }
    }
}
