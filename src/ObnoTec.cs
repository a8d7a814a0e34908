/*
 * Plain data record for one blob as listed by BlobAzure; Caminho is the folder path without a
 * trailing slash, Diretorio its last segment, Endereco the blob URI, and Tamanho the size in
 * bytes.
 */
using System;

namespace ObnoTec
{
    public class ObnoTec
    {
        //Construtor
        public ObnoTec() { }

        //Propriedades
        public string Nome { get; set; }
        public string Caminho { get; set; }
        public string Endereco { get; set; }
        public string Diretorio { get; set; }
        public long Tamanho { get; set; }
        public DateTime UltimaDataModificacao { get; set; }
    }
}
