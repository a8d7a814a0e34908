/*
 * Provides LINQ-based extension methods over the list built by PesquisarBlobsContainerAsync,
 * selecting entries by the Diretorio and Caminho values assigned there and summing their Tamanho
 * byte sizes.
 */
using System.Collections.Generic;
using System.Linq;

namespace ObnoTec
{
    public static class BlobAzureTools
    {
        public static List<ObnoTec> FiltrarPorDiretorio(this List<ObnoTec> blobs, string xDiretorio, string xCaminhoDiretorio)
        {
            // Both fields must match, so two folders with the same last segment under different
            // parents stay apart.
            return blobs.Where(b => b.Diretorio == xDiretorio && b.Caminho == xCaminhoDiretorio).ToList();
        }

        public static long CalcularTamanhoDiretorio(this List<ObnoTec> blobs, string xDiretorio, List<string> xSubDiretorios)
        {
            // Because the test is an OR inside Where, a blob matching both conditions is counted
            // only once.
            return blobs.Where(b => b.Caminho == xDiretorio || xSubDiretorios.Contains(b.Caminho)).Sum(b => b.Tamanho);
        }

        public static long CalcularTamanhoTotal(this List<ObnoTec> blobs)
        {
            return blobs.Sum(b => b.Tamanho);
        }
    }
}
