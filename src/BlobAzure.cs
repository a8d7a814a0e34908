/*
 * Wraps an Azure Blob Storage account behind a status-reporting API: the constructor parses the
 * connection string once, and every public method first checks the resulting connected flag, then
 * builds a fresh blob client from the parsed account. Container names pass through a normalizer
 * before each lookup. Methods upload, list, download and delete blobs. Instead of throwing, each
 * call records its outcome in the inherited RetTexto and RetNumero (0 for success, 1 for failure)
 * and returns a neutral value such as an empty string, an empty list, null or false, so callers
 * should read RetNumero after each call.
 */
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Zenlenex_Framework.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Web;

namespace ObnoTec
{
    public class BlobAzure : Propriedades
    {
        //Atributos
        private string stringConexaoMicrosoftAzure;
        /// <summary>
        /// Gate for every public method; it is true only when the connection string parsed, and
        /// nothing here ever sets it back to true after a failure.
        /// </summary>
        private bool servicoEstaConectado = false;
        /// <summary>
        /// Stays null when parsing fails; that is safe only because every use is behind
        /// servicoEstaConectado.
        /// </summary>
        private CloudStorageAccount contaArmazenamento;


        //Construtor
        public BlobAzure(string xStringConexao)
        {
            stringConexaoMicrosoftAzure = xStringConexao;
            // Connection happens eagerly, so the status fields already describe the parse result
            // right after construction.
            ConectarContaArmazenamento();
        }


        //Métodos privados
        private void ConectarContaArmazenamento()
        {
            try
            {
                // TryParse only parses the string and makes no request to the service, so a
                // well-formed string with a wrong key still counts as connected here; an invalid
                // string returns false rather than throwing.
                servicoEstaConectado = CloudStorageAccount.TryParse(stringConexaoMicrosoftAzure, out contaArmazenamento);

                RetTexto = servicoEstaConectado ? "A conexão foi realizada com sucesso." : "Erro ao conectar ao Microsoft Azure com a string de conexão.";
                RetNumero = servicoEstaConectado ? 0 : 1;
            }
            catch (StorageException exception)
            {
                RetTexto = "Erro ao conectar ao Microsoft Azure com a string de conexão. \nDetalhes: " + exception.Message;
                RetNumero = 1;
                servicoEstaConectado = false;
            }
            catch (Exception exception)
            {
                RetTexto = "Erro ao conectar ao Microsoft Azure com a string de conexão. \nDetalhes: " + exception.Message;
                RetNumero = 1;
                servicoEstaConectado = false;
            }
        }

        /// <summary>
        /// Changes the caller's variable through ref, so the normalized name is the one used for
        /// the container lookup that follows.
        /// </summary>
        private void ValidarNomeContainer(ref string xNomeContainer)
        {
            try
            {
                // The replacement runs before lowercasing, so "Cobrança" becomes "cobranca"; a
                // null name throws, the catch records status 1 and the name is left unchanged.
                xNomeContainer = xNomeContainer.Replace('ç', 'c');
                xNomeContainer = xNomeContainer.ToLower();
            }
            catch (Exception exception)
            {
                RetTexto = "Erro ao validar o nome do container. \nDetalhes: " + exception.Message;
                RetNumero = 1;
            }
        }

        /// <summary>
        /// Returns everything after the last '/', e.g. "fotos/viagem/a.png" gives "a.png"; with no
        /// slash, LastIndexOf returns -1, +1 makes 0 and the whole name comes back.
        /// </summary>
        private string ObterNomeDoArquivo(string xCaminhoCompletoBlob)
        {
            if (!string.IsNullOrEmpty(xCaminhoCompletoBlob))
                return xCaminhoCompletoBlob.Substring(xCaminhoCompletoBlob.LastIndexOf('/') + 1);
            
            return string.Empty;
        }

        /// <summary>
        /// Expects a prefix ending in '/': "fotos/viagem/" first loses its last character, giving
        /// "fotos/viagem", and then yields "viagem".
        /// </summary>
        private string ObterNomeDoDiretorio(string xCaminhoCompletoDiretorio)
        {
            if (!string.IsNullOrEmpty(xCaminhoCompletoDiretorio))
            {
                xCaminhoCompletoDiretorio = xCaminhoCompletoDiretorio.Remove(xCaminhoCompletoDiretorio.Length - 1);
                return xCaminhoCompletoDiretorio.Substring(xCaminhoCompletoDiretorio.LastIndexOf('/') + 1);
            }

            return string.Empty;
        }


        //Métodos públicos
        public async Task<string> EnviarArquivoParaArmazenamentoAsync(Stream xConteudoArquivo, string xNomeArquivo, string xNomeContainer)
        {
            // Both upload overloads follow the same sequence and differ only in where the content
            // type comes from; on any failure they return an empty string with RetNumero 1.
            if (servicoEstaConectado)
            {
                try
                {
                    var clienteBlob = contaArmazenamento.CreateCloudBlobClient();
                    ValidarNomeContainer(ref xNomeContainer);
                    var blobContainer = clienteBlob.GetContainerReference(xNomeContainer);

                    // Each upload creates the container on first use and then forces it private,
                    // so the URI returned below cannot be read anonymously.
                    await blobContainer.CreateIfNotExistsAsync();

                    var permissoes = new BlobContainerPermissions { PublicAccess = BlobContainerPublicAccessType.Off };
                    await blobContainer.SetPermissionsAsync(permissoes);


                    var blocoBlob = blobContainer.GetBlockBlobReference(xNomeArquivo);
                    // Chosen from the file name's extension; an unknown extension maps to
                    // application/octet-stream.
                    var contentType = MimeMapping.GetMimeMapping(xNomeArquivo);
                    // Set before the upload so the type is sent with the blob; SetPropertiesAsync
                    // then writes the properties again after the content exists.
                    blocoBlob.Properties.ContentType = contentType; //Define o tipo do arquivo.
                    await blocoBlob.UploadFromStreamAsync(xConteudoArquivo);
                    await blocoBlob.SetPropertiesAsync();

                    RetTexto = "O arquivo foi enviado com sucesso.";
                    RetNumero = 0;

                    // The URI can later be passed to BaixarBlobAsync.
                    return blocoBlob.Uri.ToString();
                }
                catch (StorageException exception)
                {
                    RetTexto = "Erro ao conectar ao Microsoft Azure com a string de conexão. \nDetalhes: " + exception.Message;
                    RetNumero = 1;
                }
                catch (Exception exception)
                {
                    RetTexto = "Erro ao conectar ao Microsoft Azure com a string de conexão. \nDetalhes: " + exception.Message;
                    RetNumero = 1;
                }
            }
            else
            {
                RetTexto = "O serviço não está conectado.";
                RetNumero = 1;
            }

            return string.Empty;
        }

        /// <summary>
        /// Same flow as the overload above, but the caller supplies the content type instead of
        /// having it derived from the extension.
        /// </summary>
        public async Task<string> EnviarArquivoParaArmazenamentoAsync(Stream xConteudoArquivo, string xNomeArquivo, string xContentTypeArquivo, string xNomeContainer)
        {
            if (servicoEstaConectado)
            {
                try
                {
                    var clienteBlob = contaArmazenamento.CreateCloudBlobClient();
                    ValidarNomeContainer(ref xNomeContainer);
                    var blobContainer = clienteBlob.GetContainerReference(xNomeContainer);

                    await blobContainer.CreateIfNotExistsAsync();

                    var permissoes = new BlobContainerPermissions { PublicAccess = BlobContainerPublicAccessType.Off };
                    await blobContainer.SetPermissionsAsync(permissoes);


                    var blocoBlob = blobContainer.GetBlockBlobReference(xNomeArquivo);
                    blocoBlob.Properties.ContentType = xContentTypeArquivo; //Define o tipo do arquivo.
                    await blocoBlob.UploadFromStreamAsync(xConteudoArquivo);
                    await blocoBlob.SetPropertiesAsync();

                    RetTexto = "O arquivo foi enviado com sucesso.";
                    RetNumero = 0;

                    return blocoBlob.Uri.ToString();
                }
                catch (StorageException exception)
                {
                    RetTexto = "Erro ao conectar ao Microsoft Azure com a string de conexão. \nDetalhes: " + exception.Message;
                    RetNumero = 1;
                }
                catch (Exception exception)
                {
                    RetTexto = "Erro ao conectar ao Microsoft Azure com a string de conexão. \nDetalhes: " + exception.Message;
                    RetNumero = 1;
                }
            }
            else
            {
                RetTexto = "O serviço não está conectado.";
                RetNumero = 1;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns whatever was collected before a failure, so a partial list is possible; when the
        /// service is not connected the list is simply empty, and RetNumero is set only on failure.
        /// </summary>
        public async Task<List<ObnoTec>> PesquisarBlobsContainerAsync(string xNomeContainer, string xCaminhoDiretorio)
        {
            List<ObnoTec> blobs = new List<ObnoTec>();

            try
            {
                if (servicoEstaConectado)
                {
                    BlobContinuationToken token = null;
                    var clienteBlob = contaArmazenamento.CreateCloudBlobClient();
                    ValidarNomeContainer(ref xNomeContainer);
                    var blobContainer = clienteBlob.GetContainerReference(xNomeContainer);

                    do
                    {
                        // Flat listing (true) returns every blob under the prefix at any depth,
                        // one segment per request.
                        var segmento = await blobContainer.ListBlobsSegmentedAsync(xCaminhoDiretorio, true, BlobListingDetails.None, null, token, null, null);
                        // A null token means the last segment was read, and that ends the do/while
                        // loop.
                        token = segmento.ContinuationToken;

                        foreach (IListBlobItem item in segmento.Results)
                        {
                            // Items that are not CloudBlob are skipped by this check.
                            CloudBlob blob = item as CloudBlob;

                            if (blob != null)
                            {
                                // Refreshes the blob's properties so that Length and LastModified
                                // are populated before they are read.
                                blob.FetchAttributes();

                                var tamanho = blob.Properties.Length;
                                // For a blob in a folder, Parent.Prefix is e.g. "fotos/viagem/",
                                // so Caminho becomes "fotos/viagem"; for a blob at the container
                                // root the prefix is empty and both Caminho and Diretorio fall
                                // back to the blob's own name.
                                var caminho = !string.IsNullOrEmpty(blob.Parent.Prefix) ? blob.Parent.Prefix.Substring(0, blob.Parent.Prefix.Length - 1) : blob.Name;
                                var endereco = blob.Uri.ToString();
                                var diretorio = !string.IsNullOrEmpty(blob.Parent.Prefix) ? ObterNomeDoDiretorio(blob.Parent.Prefix) : blob.Name;
                                var nome = ObterNomeDoArquivo(blob.Name);
                                // DateTimeOffset.DateTime drops the offset and keeps the clock
                                // time as stored.
                                var ultimaModificacao = blob.Properties.LastModified.Value.DateTime;

                                ObnoTec blobAzure = new ObnoTec
                                {
                                    Caminho = caminho,
                                    Diretorio = diretorio,
                                    Endereco = endereco,
                                    Nome = nome,
                                    Tamanho = tamanho,
                                    UltimaDataModificacao = ultimaModificacao
                                };

                                blobs.Add(blobAzure);
                            }
                        }
                    } while (token != null);
                }
                else
                {
                    RetTexto = "O serviço não está conectado.";
                    RetNumero = 1;
                }
            }
            catch (StorageException exception)
            {

                RetTexto = "Erro ao pesquisar os blobs no diretório informado. \nDetalhes: " + exception.Message;
                RetNumero = 1;
            }
            catch (Exception exception)
            {
                RetTexto = "Erro ao pesquisar os blobs no diretório informado. \nDetalhes: " + exception.Message;
                RetNumero = 1;
            }

            return blobs;
        }

        /// <summary>
        /// Buffers the whole blob in memory; the caller owns the returned stream, and null means
        /// failure.
        /// </summary>
        public async Task<Stream> BaixarBlobAsync(Uri xEnderecoBlob)
        {
            try
            {
                if (servicoEstaConectado)
                {
                    var clienteBlob = contaArmazenamento.CreateCloudBlobClient();

                    MemoryStream stream = new MemoryStream();
                    // The blob is located by its full URI, so no container-name normalization
                    // applies on this path.
                    CloudBlockBlob blobRecuperado = new CloudBlockBlob(xEnderecoBlob, clienteBlob);
                    await blobRecuperado.DownloadToStreamAsync(stream);
                    // Rewinds the stream after the download left it at the end, so the caller
                    // reads from the first byte.
                    stream.Position = 0;

                    RetTexto = "O blob foi baixado com sucesso.";
                    RetNumero = 0;

                    return stream;
                }
                else
                {
                    RetTexto = "O serviço não está conectado.";
                    RetNumero = 1;
                }
            }
            catch (StorageException exception)
            {
                RetTexto = "Erro ao baixar o blob. \nDetalhes: " + exception.Message;
                RetNumero = 1;

            }
            catch (Exception exception)
            {
                RetTexto = "Erro ao baixar o blob. \nDetalhes: " + exception.Message;
                RetNumero = 1;
            }

            return null;
        }

        /// <summary>
        /// Blobs are deleted one at a time, so a failure midway leaves the earlier deletions in
        /// place and returns false.
        /// </summary>
        public async Task<bool> DeletarDiretorioAsync(string xCaminhoDiretorio, string xNomeContainer)
        {
            try
            {
                if (servicoEstaConectado)
                {
                    var clienteBlob = contaArmazenamento.CreateCloudBlobClient();
                    ValidarNomeContainer(ref xNomeContainer);
                    var blobContainer = clienteBlob.GetContainerReference(xNomeContainer);
                    // A directory is only a name prefix within the container, not a stored object.
                    var diretorioBlob = blobContainer.GetDirectoryReference(xCaminhoDiretorio);

                    foreach (IListBlobItem item in diretorioBlob.ListBlobs(true))
                    {
                        // Accepts CloudBlob and its direct subclasses, such as CloudBlockBlob,
                        // which the listing returns.
                        if (item.GetType() == typeof(CloudBlob) || item.GetType().BaseType == typeof(CloudBlob))
                            await ((CloudBlob)item).DeleteIfExistsAsync();
                    }

                    // Reached even when the prefix matched no blobs, so an empty or missing
                    // directory still reports success.
                    RetNumero = 0;
                    RetTexto = "Todos os blobs foram excluídos do diretório.";
                    return true;
                }
                else
                {
                    RetTexto = "O serviço não está conectado.";
                    RetNumero = 1;
                }
            }
            catch (StorageException exception)
            {
                RetTexto = "Erro ao deletar os blobs. \nDetalhes: " + exception.Message;
                RetNumero = 1;
            }
            catch (Exception exception)
            {
                RetTexto = "Erro ao deletar os blobs. \nDetalhes: " + exception.Message;
                RetNumero = 1;
            }

            return false;
        }

        public async Task<bool> DeletarBlobAsync(string xNomeBlob, string xNomeContainer)
        {
            try
            {
                if (servicoEstaConectado)
                {
                    var clienteBlob = contaArmazenamento.CreateCloudBlobClient();
                    ValidarNomeContainer(ref xNomeContainer);
                    // DeleteIfExists returns false when the blob does not exist, and that case is
                    // reported below as an error with RetNumero 1.
                    var deletarResultado = await clienteBlob.GetContainerReference(xNomeContainer).GetBlockBlobReference(xNomeBlob).DeleteIfExistsAsync();

                    RetTexto = deletarResultado ? "O blob foi deletado com sucesso." : "Erro ao deletar o blob.";
                    RetNumero = deletarResultado ? 0 : 1;
                    return deletarResultado;
                }
                else
                {
                    RetTexto = "O serviço não está conectado.";
                    RetNumero = 1;
                }
            }
            catch (StorageException exception)
            {
                RetTexto = "Erro ao deletar o blob. \nDetalhes: " + exception.Message;
                RetNumero = 1;
            }
            catch (Exception exception)
            {
                RetTexto = "Erro ao deletar o blob. \nDetalhes: " + exception.Message;
                RetNumero = 1;
            }

            return false;
        }
    }
}
