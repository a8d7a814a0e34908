/*
 * Uploads a local file to blob storage, lists the target container, downloads the uploaded blob by
 * the address it got back, then deletes it. BlobAzure reports each call's outcome in RetTexto and
 * RetNumero, so the program prints RetTexto after every step. It exits with 2 for a wrong argument
 * count, 1 if the upload fails, and otherwise with the delete's RetNumero.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace ObnoTec.Exemplo
{
    public static class Program
    {
        //Uso: Exemplo.exe <string de conexão> <arquivo> <container>
        public static async Task<int> Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("Uso: Exemplo.exe <string de conexão> <arquivo> <container>");
                return 2;
            }

            var blobAzure = new BlobAzure(args[0]);
            Console.WriteLine(blobAzure.RetTexto);

            // The blob is named after the bare file name, so the delete below can use the same
            // name.
            var nomeArquivo = Path.GetFileName(args[1]);
            string endereco;
            using (var arquivo = File.OpenRead(args[1]))
                endereco = await blobAzure.EnviarArquivoParaArmazenamentoAsync(arquivo, nomeArquivo, args[2]);
            Console.WriteLine(blobAzure.RetTexto + " " + endereco);
            // A failed upload returns an empty address, and new Uri on it would throw before the
            // download.
            if (blobAzure.RetNumero != 0)
                return 1;

            var blobs = await blobAzure.PesquisarBlobsContainerAsync(args[2], null);
            Console.WriteLine(blobAzure.RetTexto);
            foreach (var blob in blobs)
                Console.WriteLine(blob.Nome + " " + blob.Tamanho + " " + blob.UltimaDataModificacao);
            Console.WriteLine("Tamanho total: " + blobs.CalcularTamanhoTotal());

            var stream = await blobAzure.BaixarBlobAsync(new Uri(endereco));
            Console.WriteLine(blobAzure.RetTexto);
            var copia = new MemoryStream();
            stream.CopyTo(copia);
            Console.WriteLine("Bytes lidos: " + copia.Length);

            await blobAzure.DeletarBlobAsync(nomeArquivo, args[2]);
            Console.WriteLine(blobAzure.RetTexto);
            return blobAzure.RetNumero;
        }
    }
}
