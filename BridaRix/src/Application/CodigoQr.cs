using QRCoder;

namespace BridaRix.Application
{
    /// <summary>
    /// Modulos do codigo QR de um texto (o pacote QRCoder calcula o codigo).
    /// </summary>
    public static class CodigoQr
    {
        /// <summary>
        /// Matriz quadrada [y, x] dos modulos (true = preto), sem a zona de silencio: quem
        /// desenha poe a margem que quiser.
        /// </summary>
        public static bool[,] Gerar(string texto)
        {
            using (var gerador = new QRCodeGenerator())
            using (var dados = gerador.CreateQrCode(texto ?? "", QRCodeGenerator.ECCLevel.M))
            {
                var matriz = dados.ModuleMatrix;
                // O lado do simbolo e 17 + 4 x versao; o que passa disso e a borda do QRCoder.
                var lado = 17 + 4 * dados.Version;
                var borda = (matriz.Count - lado) / 2;
                var modulos = new bool[lado, lado];
                for (var y = 0; y < lado; y++)
                    for (var x = 0; x < lado; x++)
                        modulos[y, x] = matriz[y + borda][x + borda];
                return modulos;
            }
        }
    }
}
