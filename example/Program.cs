// O papel do programa hospedeiro: cria o plugin, lê o envelope de um arquivo XML, chama um método e mostra a resposta.
// Uso: example Versao | RetornaURLs | <método> <url> <envio.xml>
using System;
using System.IO;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

class Program
{
    /// <summary>
    /// Reads the whole file with a fresh XmlSerializer for T. The file's root element must carry
    /// T's name in the ABRASF namespace, for example BeltaroConsultarLoteRpsEnvio, or Deserialize
    /// throws.
    /// </summary>
    static T Le<T>(string arquivo)
    {
        using (FileStream f = File.OpenRead(arquivo))
            return (T)new XmlSerializer(typeof(T)).Deserialize(f);
    }

    /// <summary>
    /// args[0] picks the call, args[1] is the service URL and args[2] is the envelope file. Nothing
    /// checks how many arguments there are, so a missing one throws IndexOutOfRangeException. A
    /// name that matches no case prints an empty line.
    /// </summary>
    static void Main(string[] args)
    {
        IPluginSolucao plugin = new plugins.plugin_webiss2_gotardo();
        string resposta = "", homologacao = "";
        switch (args[0])
        {
            case "Versao":
                plugin.Versao(ref resposta);
                break;
            case "RetornaURLs":
                plugin.RetornaURLs(ref resposta, ref homologacao);
                // The production address prints first, and the homologation address prints on the
                // next line.
                resposta += Environment.NewLine + homologacao;
                break;
            case "BeltaroEnviarLoteRpsSincrono":
                // Every call passes null as the certificate.
                plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[2]), args[1], null, 5, 1000, ref resposta);
                break;
            case "BeltaroConsultarLoteRps":
                plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[2]), args[1], null, ref resposta);
                break;
            case "BeltaroConsultarNfseRps":
                plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[2]), args[1], null, ref resposta);
                break;
            case "BeltaroConsultarNfse":
                plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[2]), args[1], null, ref resposta);
                break;
            case "BeltaroCancelarNfse":
                plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[2]), args[1], null, ref resposta);
                break;
        }
        Console.WriteLine(resposta);
    }
}
