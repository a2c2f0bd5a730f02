/*
 * Bridges a generic NFS-e message model (the nfsetipos types and the Beltaro* request wrappers) to
 * the nfse_webiss2_gotardo schema types and a SOAP web service. Each public Beltaro* operation
 * follows the same path. It converts the request into service types, serializes it with
 * XmlSerializer, and sends it through Transmite as CDATA inside a SOAP envelope. It then unwraps
 * the escaped reply by plain string replacement. Depending on the operation, the reply is either
 * deserialized and converted back through the Converte* methods, or scanned by tag name and
 * rebuilt as a hand-made XML string. The protocolo field links two calls:
 * ConverteEnviarLoteRpsResposta sets it, and BeltaroEnviarLoteRpsSincrono reads it to poll
 * BeltaroConsultarLoteRps. Every result goes back to the caller through the ref string resposta.
 */
using System;
using nfse_webiss2_gotardo;
using nfsetipos;
using nfsecomum;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.Globalization;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace plugins
{
    /// <summary>
    /// Holds one piece of mutable state, protocolo, which is written and read within a single
    /// BeltaroEnviarLoteRpsSincrono call. Concurrent sends on the same instance would share that
    /// field. All other members work only on their parameters and locals.
    /// </summary>
    public class plugin_webiss2_gotardo : IPluginSolucao
    {
        // Código do plugin
        private const string VERSAONOVA = "2";
        /// <summary>
        /// Appended to the first log line of each public operation, so a log can be matched to the
        /// plugin build that produced it.
        /// </summary>
        private const string VERSAO = "v2 11/11/2020";

        // Formato dos cabeçalhos
        private const string CABECALHO = "<cabecalho xmlns=\"http://www.abrasf.org.br/nfse.xsd\" versao=\"2.02\"><versaoDados>2.02</versaoDados></cabecalho>";

        // Namespaces
        private const string NAMESPACE = "http:/www.abrasf.org.br/nfse.xsd";

        // Variaveis globais
        private string protocolo;

        // Retorna a versão do plugin
        public void Versao(ref string versao)
        {
            // Reports VERSAONOVA, not the longer VERSAO string.
            versao = VERSAONOVA;
        }

        // Retorna os endereços web service
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            // Both addresses start with https, so Transmite attaches the client certificate
            // whichever environment the caller picks.
            producao = "https://saogotardomg.webiss.com.br/ws/nfse.asmx";
            homologacao = "https://homologacao.webiss.com.br/ws/nfse.asmx";
        }

        // Valida o certificado digital
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Runs for each TLS handshake made by Transmite. The certificate name is logged before
            // the decision.
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            // Accepts the server only when no policy error at all was raised. A name mismatch, a
            // chain problem or a missing certificate makes the request fail, and the exception
            // surfaces from GetRequestStream or GetResponse in Transmite.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        // Envia o lote de RPS
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            // Sends a lote synchronously, then optionally polls for its result. First the reply is
            // deserialized and converted, which also sets protocolo, and resposta receives that
            // converted lote reply. If a protocol came back, the lote is queried up to tentativas
            // times. Each later query overwrites resposta. The method has no try/catch, so
            // transport and deserialization errors reach the caller.
            Log.WriteLine("plugin_webiss2_gotardo BeltaroEnviarLoteRpsSincrono " + VERSAO);
            nfse_webiss2_gotardo.EnviarLoteRpsEnvio envioConv = ConverteEnviarLoteRpsEnvio(envio);
            // The 500 * 1024 value is only the initial capacity. Length counts the bytes actually
            // written, so the array allocated afterwards matches the serialized XML exactly.
            System.IO.Stream s = new MemoryStream(500 * 1024);
            XmlSerializer xsEnviar = new XmlSerializer(typeof(nfse_webiss2_gotardo.EnviarLoteRpsEnvio));
            // Serializes the converted lote into the stream. The stream is then rewound so the
            // full contents can be read back into a byte array.
            xsEnviar.Serialize(s, envioConv);
            s.Seek(0, SeekOrigin.Begin);
            byte[] dados = new byte[s.Length];
            // A single Read is enough for a MemoryStream: it returns every remaining byte at once.
            // The int cast limits the message to about 2 GB.
            s.Read(dados, 0, (int)s.Length);
            string msg = System.Text.Encoding.UTF8.GetString(dados);

            Log.WriteLine("ENVIO convertido\r\n" + msg);

            // The operation name becomes both the request element name and the last segment of the
            // SOAPAction header in Transmite.
            string resp = Transmite(url, certificado, "RecepcionarLoteRps", msg);

            // Unwraps the escaped outputXML payload in the same order as BeltaroConsultarLoteRps:
            // entities first, then the literal envelope prefix and suffix. Only the response
            // element name differs between operations.
            resp = resp.Replace("&lt;", "<");
            resp = resp.Replace("&gt;", ">");
            resp = resp.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body><RecepcionarLoteRpsResponse xmlns=\"http://nfse.abrasf.org.br\"><outputXML xmlns=\"\"><?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
            resp = resp.Replace("</outputXML></RecepcionarLoteRpsResponse></soap:Body></soap:Envelope>", "");

            Log.WriteLine("RESPOSTA\r\n" + resp);

            // The unwrapped text goes back into a fresh stream so XmlSerializer can read it. If
            // the envelope was not removed, the root element will not match and Deserialize throws
            // InvalidOperationException to the caller.
            s = new MemoryStream(500 * 1024);
            dados = System.Text.Encoding.UTF8.GetBytes(resp);

            s.Write(dados, 0, dados.Length);
            s.Seek(0, SeekOrigin.Begin);

            XmlSerializer xsResposta = new XmlSerializer(typeof(nfse_webiss2_gotardo.EnviarLoteRpsResposta));
            nfse_webiss2_gotardo.EnviarLoteRpsResposta respConv = (nfse_webiss2_gotardo.EnviarLoteRpsResposta)xsResposta.Deserialize(s);

            // Só vale o protocolo desta resposta, não o de uma chamada anterior
            protocolo = null;
            // Besides converting, this call stores any Protocolo item into the protocolo field
            // that the loop below checks.
            nfsetipos.EnviarLoteRpsResposta resp2 = ConverteEnviarLoteRpsResposta(respConv);
            // Serializes the converted generic reply into resposta. This is the final answer when
            // no protocol was returned or when tentativas is zero or negative.
            s = new MemoryStream(500 * 1024);
            xsEnviar = new XmlSerializer(typeof(nfsetipos.EnviarLoteRpsResposta));
            xsEnviar.Serialize(s, resp2);
            s.Seek(0, SeekOrigin.Begin);
            dados = new byte[s.Length];
            s.Read(dados, 0, (int)s.Length);
            resposta = System.Text.Encoding.UTF8.GetString(dados);

            // Com protocolo, consulta o lote até ele ser processado (Situacao 4)
            for (int i = 0; protocolo != null && i < tentativas; i++)
            {
                // The pause comes before every query, including the first one. With tentativas 3
                // and intervalo 2000 ms, the loop makes at most three queries and spends about six
                // seconds sleeping, plus transmission time.
                System.Threading.Thread.Sleep(intervalo);
                BeltaroConsultarLoteRpsEnvio consulta = new BeltaroConsultarLoteRpsEnvio();
                consulta.ConsultarLoteRpsEnvio = new nfsetipos.ConsultarLoteRpsEnvio();
                consulta.ConsultarLoteRpsEnvio.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                // The query reuses the prestador identification from the lote just sent; the
                // CpfCnpj object is shared by reference, not rebuilt. The protocol comes from the
                // lote reply.
                consulta.ConsultarLoteRpsEnvio.Prestador.CpfCnpj = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj;
                consulta.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal = envio.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
                consulta.ConsultarLoteRpsEnvio.Protocolo = protocolo;
                // Overwrites resposta on every pass. After the loop, the caller sees the last
                // query's reply, which may carry Situacao 4, 3 or 1.
                BeltaroConsultarLoteRps(consulta, url, certificado, ref resposta);
                // This text appears only in the reply that BeltaroConsultarLoteRps builds when
                // CompNfse elements are found. Error and exception replies carry 3 or 1, so
                // polling continues after them until the attempts run out.
                if (resposta.Contains("<Situacao>4</Situacao>"))
                    break;
            }
        }
        // Consulta um lote de RPS enviado.
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            // Queries a lote by protocol. The request goes through the typed serializer, but the
            // reply is never deserialized into schema types. Instead it is scanned by tag name and
            // rebuilt as a string with Situacao 4 (notes found), 3 (messages) or 1 (exception).
            Log.WriteLine("plugin_webiss2_gotardo BeltaroConsultarLoteRps " + VERSAO);
            nfse_webiss2_gotardo.ConsultarLoteRpsEnvio envioConv = ConverteConsultarLoteRpsEnvio(envio);
            System.IO.Stream s = new MemoryStream(500 * 1024);
            XmlSerializer xsEnviar = new XmlSerializer(typeof(nfse_webiss2_gotardo.ConsultarLoteRpsEnvio));
            xsEnviar.Serialize(s, envioConv);
            s.Seek(0, SeekOrigin.Begin);
            byte[] dados = new byte[s.Length];
            s.Read(dados, 0, (int)s.Length);
            string msg = System.Text.Encoding.UTF8.GetString(dados);

            Log.WriteLine("ENVIO convertido\r\n" + msg);
            // Removes only an XML declaration written exactly in this form, without an encoding
            // attribute. This happens after logging, so the log still shows the declaration.
            msg = msg.Replace("<?xml version=\"1.0\"?>", "");

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(msg);

            // Transport failures raised inside Transmite happen before the try block below, so
            // they propagate to the caller instead of producing a Situacao 1 reply.
            string resp = Transmite(url, certificado, "ConsultarLoteRps", msg);

            // Unescaping must run before the envelope removals, since the prefix they look for
            // contains the inner XML declaration in raw form, and that only exists after &lt; and
            // &gt; are turned back into brackets. Other entities such as &amp; are left as they
            // are.
            resp = resp.Replace("&lt;", "<");
            resp = resp.Replace("&gt;", ">");
            // The reply wraps the real result as escaped text inside outputXML; after unescaping
            // &lt; and &gt;, removing this exact envelope prefix leaves only the inner document.
            // The match is literal, so any change in attribute order, spacing or XML declaration
            // on the server side leaves the envelope in place and the tag search below works on
            // the wrapped text instead.
            resp = resp.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body><ConsultarLoteRpsResponse xmlns=\"http://nfse.abrasf.org.br\"><outputXML xmlns=\"\"><?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
            resp = resp.Replace("</outputXML></ConsultarLoteRpsResponse></soap:Body></soap:Envelope>", "");

            Log.WriteLine("RESPOSTA\r\n" + resp);

            try
            {
                XmlDocument doc2 = new XmlDocument();
                // With no resolver, LoadXml does not fetch external DTDs or entities referenced by
                // the service reply.
                doc2.XmlResolver = null;
                doc2.LoadXml(resp);
                // The wildcard namespace matches CompNfse by local name, whatever namespace or
                // prefix the service uses.
                XmlNodeList oNL = doc2.GetElementsByTagName("CompNfse", "*");
                if (oNL != null && oNL.Count > 0)
                {
                    // Situacao 4 is returned whenever any CompNfse element appears. MontaCompNfse
                    // reads index 0 of each tag list, so each invoice is rebuilt from its own
                    // CompNfse element.
                    string compNfse = "";
                    foreach (System.Xml.XmlNode oNode in oNL)
                        compNfse += MontaCompNfse(oNode.OuterXml, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);
                    // MontaCompNfse fragments are concatenated as raw text into ListaNfse. Because
                    // the text is what the polling loop looks for, Situacao must stay written
                    // exactly as 4 with no spaces.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse>" + compNfse + "</ListaNfse></ConsultarLoteRpsResposta>";
                }
                else
                {
                    // Never yields an empty list: montaMensagemRetorno falls back to a fixed "not
                    // found" message when neither Resultado nor MensagemRetorno nodes exist.
                    resp = montaMensagemRetorno(resp);
                    resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                        + "<Situacao>3</Situacao>"
                        + "<ListaMensagemRetorno>" + resp + "</ListaMensagemRetorno>"
                    + "</ConsultarLoteRpsResposta>";
                }

            }
            catch (Exception e)
            {
                Log.WriteLine("Nota com erro 2: catch: " + e.Message);
                // Any exception from parsing or rebuilding gives Situacao 1 with code E99, and the
                // exception text goes into Correcao as is.
                resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                    + "<Situacao>1</Situacao>"
                        + "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_tecnosis</Mensagem><Correcao>" + e.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno>"
                    + "</ConsultarLoteRpsResposta>";
            }
        }
        // Consulta uma nfse emitida a partir do numero do rps.
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            // Queries the note issued for one RPS. The reply is scanned like the lote query, but
            // the rebuilt answer has no Situacao element, and only the first note found is output.
            Log.WriteLine("plugin_webiss2_gotardo BeltaroConsultarNfseRps " + VERSAO);

            nfse_webiss2_gotardo.ConsultarNfseRpsEnvio envioConv = ConverteConsultarNfseRpsEnvio(envio);
            System.IO.Stream s = new MemoryStream(500 * 1024);
            XmlSerializer xsEnviar = new XmlSerializer(typeof(nfse_webiss2_gotardo.ConsultarNfseRpsEnvio));
            xsEnviar.Serialize(s, envioConv);
            s.Seek(0, SeekOrigin.Begin);
            byte[] dados = new byte[s.Length];
            s.Read(dados, 0, (int)s.Length);
            string msg = System.Text.Encoding.UTF8.GetString(dados);

            Log.WriteLine("ENVIO convertido\r\n" + msg);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(msg);

            // The SOAP operation is ConsultarNfsePorRps, even though the method and request type
            // are named without "Por".
            string resp = Transmite(url, certificado, "ConsultarNfsePorRps", msg);

            resp = resp.Replace("&lt;", "<");
            resp = resp.Replace("&gt;", ">");
            resp = resp.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body><ConsultarNfsePorRpsResponse xmlns=\"http://nfse.abrasf.org.br\"><outputXML xmlns=\"\"><?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
            resp = resp.Replace("</outputXML></ConsultarNfsePorRpsResponse></soap:Body></soap:Envelope>", "");

            Log.WriteLine("RESPOSTA\r\n" + resp);

            try
            {
                XmlDocument doc2 = new XmlDocument();
                doc2.XmlResolver = null;
                doc2.LoadXml(resp);
                XmlNodeList oNL = doc2.GetElementsByTagName("CompNfse", "*");
                if (oNL != null && oNL.Count > 0)
                {
                    // The whole unwrapped reply is passed to MontaCompNfse, which reads the first
                    // match of each tag. If several CompNfse elements came back, only the first
                    // one's data is used.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                        "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        MontaCompNfse(resp, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item) +
                        "</ConsultarNfseRpsResposta>";
                }
                else
                {

                    // Unlike montaMensagemRetorno, this path neither looks for Resultado nodes nor
                    // fills in a default Correcao.
                    XmlNodeList oMensagens = doc2.GetElementsByTagName("MensagemRetorno", "*");

                    if (oMensagens != null && oMensagens.Count > 0)
                    {
                        resp = "";
                        foreach (System.Xml.XmlNode oNode in oMensagens)
                        {

                            // Children are read by position as Codigo, Mensagem and Correcao,
                            // whatever their names. A MensagemRetorno with only two children gives
                            // an empty Correcao.
                            string xCodigo = oNode.ChildNodes.Item(0) != null ? oNode.ChildNodes.Item(0).InnerText : "";
                            string xMensage = oNode.ChildNodes.Item(1) != null ? oNode.ChildNodes.Item(1).InnerText : "";
                            string xCorrecao = oNode.ChildNodes.Item(2) != null ? oNode.ChildNodes.Item(2).InnerText : "";

                            resp += "<MensagemRetorno>"
                                      + "<Codigo>" + xCodigo + "</Codigo>"
                                      + "<Mensagem>" + xMensage + "</Mensagem>"
                                      + "<Correcao>" + xCorrecao + "</Correcao>"
                                  + "</MensagemRetorno>";
                        }
                    }
                    else
                    {
                        // Used when the reply has neither notes nor messages, so the caller always
                        // gets at least one message.
                        resp = "<MensagemRetorno><Codigo>E99</Codigo><Mensagem>Rps não encontrado</Mensagem><Correcao>O RPS não existe ou ainda não foi recebido pela Prefeitura, mas ainda não foi processado.</Correcao></MensagemRetorno>";
                    }
                    resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                        + "<ListaMensagemRetorno>" + resp + "</ListaMensagemRetorno>"
                    + "</ConsultarNfseRpsResposta>";
                }

            }
            catch (Exception e)
            {
                Log.WriteLine("Nota com erro 2: catch: " + e.Message);
                // Any exception from parsing or rebuilding becomes a single E99 message, with the
                // exception text in Correcao.
                resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                        + "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_ginfes</Mensagem><Correcao>" + e.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno>"
                    + "</ConsultarNfseRpsResposta>";
            }
        }
        // Consulta uma faixa de notas fiscais.
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            // Queries a range of notes. Unlike the other queries, this one stays fully typed: the
            // reply is deserialized into ConsultarNfseFaixaResposta, converted, and serialized
            // back. There is no try/catch, so a reply the serializer cannot read throws to the
            // caller.
            Log.WriteLine("plugin_webiss2_gotardo BeltaroConsultarNfse " + VERSAO);

            nfse_webiss2_gotardo.ConsultarNfseFaixaEnvio envioConv = ConverteConsultarNfseEnvio(envio);
            System.IO.Stream s = new MemoryStream(500 * 1024);
            XmlSerializer xsEnviar = new XmlSerializer(typeof(nfse_webiss2_gotardo.ConsultarNfseFaixaEnvio));
            xsEnviar.Serialize(s, envioConv);
            s.Seek(0, SeekOrigin.Begin);
            byte[] dados = new byte[s.Length];
            s.Read(dados, 0, (int)s.Length);
            string msg = System.Text.Encoding.UTF8.GetString(dados);

            Log.WriteLine("ENVIO convertido\r\n" + msg);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(msg);

            string resp = Transmite(url, certificado, "ConsultarNfsePorFaixa", msg);

            resp = resp.Replace("&lt;", "<");
            resp = resp.Replace("&gt;", ">");
            resp = resp.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body><ConsultarNfsePorFaixaResponse xmlns=\"http://nfse.abrasf.org.br\"><outputXML xmlns=\"\"><?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
            resp = resp.Replace("</outputXML></ConsultarNfsePorFaixaResponse></soap:Body></soap:Envelope>", "");

            Log.WriteLine("RESPOSTA\r\n" + resp);

            s = new MemoryStream(500 * 1024);
            dados = System.Text.Encoding.UTF8.GetBytes(resp);

            s.Write(dados, 0, dados.Length);
            s.Seek(0, SeekOrigin.Begin);

            XmlSerializer xsResposta = new XmlSerializer(typeof(nfse_webiss2_gotardo.ConsultarNfseFaixaResposta));
            // The unwrapped text must have ConsultarNfseFaixaResposta as its root element, or
            // Deserialize throws InvalidOperationException.
            nfse_webiss2_gotardo.ConsultarNfseFaixaResposta respConv = (nfse_webiss2_gotardo.ConsultarNfseFaixaResposta)xsResposta.Deserialize(s);

            // Only a message list or a ListaNfse item is converted. Any other item type leaves
            // Item null in the generic reply.
            nfsetipos.ConsultarNfseFaixaResposta resp2 = ConverteConsultarNfseResposta(respConv);
            s = new MemoryStream(500 * 1024);
            xsEnviar = new XmlSerializer(typeof(nfsetipos.ConsultarNfseFaixaResposta));
            xsEnviar.Serialize(s, resp2);
            s.Seek(0, SeekOrigin.Begin);
            dados = new byte[s.Length];
            s.Read(dados, 0, (int)s.Length);
            resposta = System.Text.Encoding.UTF8.GetString(dados);
            Log.WriteLine("RESPOSTA convertida\r\n" + resp);
        }
        // Cancela uma nota fiscal.
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            // Cancels one note. Success is judged only by whether the reply contains a Confirmacao
            // element anywhere.
            Log.WriteLine("plugin_webiss2_gotardo BeltaroCancelarNfse " + VERSAO);

            nfse_webiss2_gotardo.CancelarNfseEnvio envioConv = ConverteCancelarNfseEnvio(envio);
            System.IO.Stream s = new MemoryStream(500 * 1024);
            XmlSerializer xsEnviar = new XmlSerializer(typeof(nfse_webiss2_gotardo.CancelarNfseEnvio));
            xsEnviar.Serialize(s, envioConv);
            s.Seek(0, SeekOrigin.Begin);
            byte[] dados = new byte[s.Length];
            s.Read(dados, 0, (int)s.Length);
            string msg = System.Text.Encoding.UTF8.GetString(dados);

            Log.WriteLine("ENVIO convertido\r\n" + msg);

            string resp = Transmite(url, certificado, "CancelarNfse", msg);

            resp = resp.Replace("&lt;", "<");
            resp = resp.Replace("&gt;", ">");
            resp = resp.Replace("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body><CancelarNfseResponse xmlns=\"http://nfse.abrasf.org.br\"><outputXML xmlns=\"\"><?xml version=\"1.0\" encoding=\"utf-8\"?>", "");
            resp = resp.Replace("</outputXML></CancelarNfseResponse></soap:Body></soap:Envelope>", "");

            Log.WriteLine("RESPOSTA\r\n" + resp);

            try
            {
                XmlDocument doc2 = new XmlDocument();
                doc2.XmlResolver = null;
                doc2.LoadXml(resp);
                // Matches Confirmacao by local name in any namespace. A single one is enough to
                // treat the cancellation as confirmed.
                XmlNodeList oNL = doc2.GetElementsByTagName("Confirmacao", "*");
                if (oNL != null && oNL.Count > 0)
                {
                    // On success, the confirmation returned to the caller is rebuilt from the
                    // request, not copied from the service's Confirmacao content.
                    resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + MontaRetCancelamento(resp, envio) + "</CancelarNfseResposta>";
                }
                else
                {
                    // Without a Confirmacao, the service's Resultado or MensagemRetorno nodes are
                    // listed. If there are none, the fixed not-found message from
                    // montaMensagemRetorno is used.
                    resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                        + "<ListaMensagemRetorno>" + montaMensagemRetorno(resp) + "</ListaMensagemRetorno>"
                    + "</CancelarNfseResposta>";
                }
            }
            catch (Exception e)
            {
                Log.WriteLine("Nota com erro 2: catch: " + e.Message);
                // Failures while parsing or building the reply become one E99 message carrying the
                // exception text.
                resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                        + "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_webiss2_gotardo</Mensagem><Correcao>" + e.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno>"
                    + "</CancelarNfseResposta>";
            }
        }

        // Transmite um xml
        private string Transmite(string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, string operacao, string xml)
        {
            // Both the header and the payload are wrapped in CDATA, so the service receives them
            // as text rather than as child elements. The payload must therefore not contain the
            // sequence "]]>", which would end the section early. The request element is the
            // operation name plus "Request".
            string soap = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://nfse.abrasf.org.br\"><soapenv:Header/><soapenv:Body><nfse:" + operacao + "Request><nfseCabecMsg><![CDATA[" + CABECALHO + "]]></nfseCabecMsg><nfseDadosMsg><![CDATA[" + xml + "]]></nfseDadosMsg></nfse:" + operacao + "Request></soapenv:Body></soapenv:Envelope>";

            Log.WriteLine("Soap: " + soap);

            System.Net.HttpWebRequest wr = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            // The callback is set per request, so this validation applies only to requests made
            // here and leaves the process-wide TLS settings untouched.
            wr.ServerCertificateValidationCallback = ValidaCertificado;
            // The comparison is case-insensitive because the URL is lowered first. Plain http URLs
            // are sent without a client certificate.
            if (url.ToLower().StartsWith("https"))
            {
                wr.ClientCertificates.Add(certificado);
            }
            wr.Method = "POST";

            wr.ContentType = "text/xml;charset=UTF-8";

            // The SOAPAction is the namespace bound to the nfse prefix, a slash and the operation
            // name, so it always matches the request element name built above.
            string action = "http://nfse.abrasf.org.br/" + operacao;
            wr.Headers.Add("SOAPAction", action);

            // Grava os dados do xml na requisição
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            byte[] data = encoding.GetBytes(soap);
            // ContentLength must be the UTF-8 byte count, not the character count. For example,
            // the three characters of "ção" take five bytes.
            wr.ContentLength = data.Length;
            System.IO.Stream reqst = wr.GetRequestStream();
            reqst.Write(data, 0, data.Length);
            reqst.Close();

            // Captura o retorno
            System.Net.WebResponse wres = wr.GetResponse();
            // StreamReader decodes as UTF-8 unless the reply starts with a byte order mark for
            // another encoding.
            System.IO.StreamReader rs = new System.IO.StreamReader(wres.GetResponseStream());
            string response = rs.ReadToEnd();

            rs.Close();

            return response;
        }

        #region Métodos que convertem entre as classes das diferentes versões de xml da prestadora

        // Funções que convertem os parâmetros recebidos pelo Beltaro para os parâmetros da prestadora
        public nfse_webiss2_gotardo.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.BeltaroEnviarLoteRpsEnvio orig)
        {
            // Builds the service lote from the generic one, field by field. The JJ log lines mark
            // progress, so the last one written before an exception narrows down which block
            // failed. QuantidadeRps must not exceed the length of the source ListaRps. When
            // ExigibilidadeISS is 4, ComplementoServicos must also have an entry at the same
            // index.
            Log.WriteLine("JJ1");
            nfse_webiss2_gotardo.EnviarLoteRpsEnvio dest = new nfse_webiss2_gotardo.EnviarLoteRpsEnvio();
            Log.WriteLine("JJ2");
            dest.LoteRps = new nfse_webiss2_gotardo.tcLoteRps();
            // Only a prefix is added to the caller's Id: an Id of "15" becomes "loteRPS15".
            dest.LoteRps.Id = "loteRPS" + orig.EnviarLoteRpsEnvio.LoteRps.Id;
            dest.LoteRps.versao = "2.02";
            dest.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            dest.LoteRps.CpfCnpj = new nfse_webiss2_gotardo.tcCpfCnpj();
            // Any choice other than Cnpj, including values added later to the enum, maps to Cpf.
            dest.LoteRps.CpfCnpj.ItemElementName = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_webiss2_gotardo.ItemChoiceType.Cnpj : nfse_webiss2_gotardo.ItemChoiceType.Cpf;
            dest.LoteRps.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;
            // The array length comes from the declared count, not from the source list. The loop
            // therefore reads exactly QuantidadeRps source entries.
            dest.LoteRps.ListaRps = new nfse_webiss2_gotardo.tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];

            // Monta a lista de RPS
            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                Log.WriteLine("JJ3");
                dest.LoteRps.ListaRps[i] = new nfse_webiss2_gotardo.tcDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_webiss2_gotardo.tcInfDeclaracaoPrestacaoServico();
                nfse_webiss2_gotardo.tcInfDeclaracaoPrestacaoServico destInf = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                nfsetipos.tcInfDeclaracaoPrestacaoServico origInf = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                Log.WriteLine("JJ3");
                destInf.Rps = new nfse_webiss2_gotardo.tcInfRps();
                nfse_webiss2_gotardo.tcInfRps destRps = destInf.Rps;
                nfsetipos.tcInfRps origRps = origInf.Rps;

                destInf.Competencia = origInf.Competencia;
                // Serviço
                destInf.Servico = new nfse_webiss2_gotardo.tcDadosServico();
                nfse_webiss2_gotardo.tcDadosServico destServ = destInf.Servico;
                nfsetipos.tcDadosServico origServ = origInf.Servico;
                Log.WriteLine("JJ4");
                // Each RPS Id gets the fixed prefix "loteRPS_0": an Id of "15" becomes
                // "loteRPS_015".
                destRps.Id = "loteRPS_0" + origRps.Id;
                destRps.IdentificacaoRps = new nfse_webiss2_gotardo.tcIdentificacaoRps();
                destRps.IdentificacaoRps.Numero = origRps.IdentificacaoRps.Numero;
                destRps.IdentificacaoRps.Serie = origRps.IdentificacaoRps.Serie;
                destRps.IdentificacaoRps.Tipo = origRps.IdentificacaoRps.Tipo;
                destRps.DataEmissao = origRps.DataEmissao;
                destRps.Status = origRps.Status;
                // No substituted RPS is ever sent, whatever the source holds.
                destRps.RpsSubstituido = null;
                Log.WriteLine("JJ5");
                // Each Specified flag is copied together with its value, so XmlSerializer omits
                // exactly the optional elements the source omitted.
                destInf.RegimeEspecialTributacaoSpecified = origInf.RegimeEspecialTributacaoSpecified;
                destInf.RegimeEspecialTributacao = origInf.RegimeEspecialTributacao;
                destInf.OptanteSimplesNacional = origInf.OptanteSimplesNacional;
                destInf.IncentivoFiscal = origInf.IncentivoFiscal;
                Log.WriteLine("JJ6");
                destServ.Valores = new nfse_webiss2_gotardo.tcValoresDeclaracaoServico();
                nfse_webiss2_gotardo.tcValoresDeclaracaoServico destValores = destServ.Valores;
                nfsetipos.tcValoresDeclaracaoServico origValores = origServ.Valores;
                // ValorServicos has no Specified flag and is always serialized. Every other amount
                // below is paired with its own flag.
                destValores.ValorServicos = origValores.ValorServicos;
                destValores.ValorDeducoes = origValores.ValorDeducoes;
                destValores.ValorDeducoesSpecified = origValores.ValorDeducoesSpecified;
                destValores.ValorPis = origValores.ValorPis;
                destValores.ValorPisSpecified = origValores.ValorPisSpecified;
                destValores.ValorCofins = origValores.ValorCofins;
                destValores.ValorCofinsSpecified = origValores.ValorCofinsSpecified;
                destValores.ValorInss = origValores.ValorInss;
                destValores.ValorInssSpecified = origValores.ValorInssSpecified;
                destValores.ValorIr = origValores.ValorIr;
                destValores.ValorIrSpecified = origValores.ValorIrSpecified;
                destValores.ValorCsll = origValores.ValorCsll;
                destValores.ValorCsllSpecified = origValores.ValorCsllSpecified;
                destValores.OutrasRetencoes = origValores.OutrasRetencoes;
                destValores.OutrasRetencoesSpecified = origValores.OutrasRetencoesSpecified;
                destValores.ValorIss = origValores.ValorIss;
                destValores.ValorIssSpecified = origValores.ValorIssSpecified;
                destValores.Aliquota = origValores.Aliquota;
                destValores.AliquotaSpecified = origValores.AliquotaSpecified;
                destValores.DescontoIncondicionado = origValores.DescontoIncondicionado;
                destValores.DescontoIncondicionadoSpecified = origValores.DescontoIncondicionadoSpecified;
                destValores.DescontoCondicionado = origValores.DescontoCondicionado;
                destValores.DescontoCondicionadoSpecified = origValores.DescontoCondicionadoSpecified;
                Log.WriteLine("JJ7");
                destServ.IssRetido = origServ.IssRetido;
                destServ.ResponsavelRetencao = origServ.ResponsavelRetencao;
                destServ.ItemListaServico = origServ.ItemListaServico;
                destServ.CodigoCnaeSpecified = origServ.CodigoCnaeSpecified;
                destServ.CodigoCnae = origServ.CodigoCnae;
                destServ.CodigoTributacaoMunicipio = origServ.CodigoTributacaoMunicipio;
                destServ.Discriminacao = origServ.Discriminacao;
                destServ.CodigoMunicipio = origServ.CodigoMunicipio;
                destServ.CodigoPais = origServ.CodigoPais;
                Log.WriteLine("JJ8");
                destServ.ExigibilidadeISS = origServ.ExigibilidadeISS;
                // MunicipioIncidencia is sent only for ExigibilidadeISS 1, 6 or 7, and then it
                // reuses the service municipality code. For example, 3 leaves it out.
                destServ.MunicipioIncidenciaSpecified = false;
                Log.WriteLine("JJ9");
                if (origServ.ExigibilidadeISS == 1 || origServ.ExigibilidadeISS == 6 || origServ.ExigibilidadeISS == 7)
                {
                    destServ.MunicipioIncidenciaSpecified = true;
                    destServ.MunicipioIncidencia = origServ.CodigoMunicipio;
                }
                Log.WriteLine("JJ10");
                destServ.NumeroProcesso = origServ.NumeroProcesso;
                // Prestador
                destInf.Prestador = new nfse_webiss2_gotardo.tcIdentificacaoPrestador();
                destInf.Prestador.CpfCnpj = new nfse_webiss2_gotardo.tcCpfCnpj();
                destInf.Prestador.CpfCnpj.ItemElementName = origInf.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_webiss2_gotardo.ItemChoiceType.Cnpj : nfse_webiss2_gotardo.ItemChoiceType.Cpf;
                destInf.Prestador.CpfCnpj.Item = origInf.Prestador.CpfCnpj.Item;
                destInf.Prestador.InscricaoMunicipal = origInf.Prestador.InscricaoMunicipal;
                Log.WriteLine("JJ11");
                // Tomador
                destInf.Tomador = new nfse_webiss2_gotardo.tcDadosTomador();
                nfse_webiss2_gotardo.tcDadosTomador destTomador = destInf.Tomador;
                nfsetipos.tcDadosTomador origTomador = origInf.Tomador;
                // The taker's identification and its document are optional and are only built when
                // present. RazaoSocial is copied either way.
                if (origTomador.IdentificacaoTomador != null)
                {
                    destTomador.IdentificacaoTomador = new nfse_webiss2_gotardo.tcIdentificacaoTomador();
                    if (origTomador.IdentificacaoTomador.CpfCnpj != null)
                    {
                        destTomador.IdentificacaoTomador.CpfCnpj = new nfse_webiss2_gotardo.tcCpfCnpj();
                        destTomador.IdentificacaoTomador.CpfCnpj.ItemElementName = origTomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_webiss2_gotardo.ItemChoiceType.Cnpj : nfse_webiss2_gotardo.ItemChoiceType.Cpf;
                        destTomador.IdentificacaoTomador.CpfCnpj.Item = origTomador.IdentificacaoTomador.CpfCnpj.Item;
                    }
                    destTomador.IdentificacaoTomador.InscricaoMunicipal = origTomador.IdentificacaoTomador.InscricaoMunicipal;
                }
                destTomador.RazaoSocial = origTomador.RazaoSocial;
                Log.WriteLine("JJ12");
                // For ExigibilidadeISS 4, a non-null country code from the matching
                // ComplementoServicos entry replaces the one copied from the service data. A null
                // code keeps that earlier value.
                if (origServ.ExigibilidadeISS == 4)
                {
                    if (orig.ComplementoServicos[i].Servico.CodigoPais != null)
                        destServ.CodigoPais = orig.ComplementoServicos[i].Servico.CodigoPais;
                }
                Log.WriteLine("JJ13");
                // Address and contact are created only when the source has them, so the serializer
                // omits the whole element otherwise.
                if (origTomador.Endereco != null)
                {
                    destTomador.Endereco = new nfse_webiss2_gotardo.tcEndereco();
                    destTomador.Endereco.Endereco = origTomador.Endereco.Endereco;
                    destTomador.Endereco.Numero = origTomador.Endereco.Numero;
                    destTomador.Endereco.Complemento = origTomador.Endereco.Complemento;
                    destTomador.Endereco.Bairro = origTomador.Endereco.Bairro;
                    destTomador.Endereco.CodigoMunicipioSpecified = origTomador.Endereco.CodigoMunicipioSpecified;
                    destTomador.Endereco.CodigoMunicipio = origTomador.Endereco.CodigoMunicipio;
                    destTomador.Endereco.Uf = origTomador.Endereco.Uf;
                    destTomador.Endereco.Cep = origTomador.Endereco.Cep;
                    Log.WriteLine("JJ13.1");
                }
                Log.WriteLine("JJ14");
                if (origTomador.Contato != null)
                {
                    destTomador.Contato = new nfse_webiss2_gotardo.tcContato();
                    destTomador.Contato.Telefone = origTomador.Contato.Telefone;
                    destTomador.Contato.Email = origTomador.Contato.Email;
                }
                // Não existe no beltaro
                destInf.Intermediario = null;
            }
            return dest;
        }
        private nfsetipos.EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(nfse_webiss2_gotardo.EnviarLoteRpsResposta orig)
        {
            // The reply is a choice list: Items and ItemsElementName are parallel arrays of equal
            // length, and index i of one describes index i of the other. An element name not
            // handled below leaves its slot with a null item and the enum's default name.
            nfsetipos.EnviarLoteRpsResposta dest = new nfsetipos.EnviarLoteRpsResposta();

            dest.Items = new object[orig.Items.Length];
            dest.ItemsElementName = new nfsetipos.ItemsChoiceType3[orig.Items.Length];
            for (int i = 0; i < orig.Items.Length; i++)
            {
                if (orig.ItemsElementName[i] == nfse_webiss2_gotardo.ItemsChoiceType3.NumeroLote)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.NumeroLote;
                    dest.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_webiss2_gotardo.ItemsChoiceType3.DataRecebimento)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.DataRecebimento;
                    dest.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_webiss2_gotardo.ItemsChoiceType3.Protocolo)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.Protocolo;
                    dest.Items[i] = orig.Items[i];

                    // Side effect used by the polling loop: the protocol text is stored on the
                    // instance. If several Protocolo items appear, the last one wins.
                    protocolo = (string)orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_webiss2_gotardo.ItemsChoiceType3.ListaMensagemRetorno)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.ListaMensagemRetorno;
                    dest.Items[i] = new nfsetipos.ListaMensagemRetorno();
                    // The generic list object is created first, then filled in place. If the
                    // service list is empty, its MensagemRetorno array stays null.
                    ConverteListaMensagemRetorno((nfse_webiss2_gotardo.ListaMensagemRetorno)orig.Items[i], (nfsetipos.ListaMensagemRetorno)dest.Items[i]);
                }
            }

            return dest;
        }
        public nfse_webiss2_gotardo.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.BeltaroConsultarLoteRpsEnvio orig)
        {
            // Copies only the prestador identification and the protocol, which are the two fields
            // the lote query needs.
            nfse_webiss2_gotardo.ConsultarLoteRpsEnvio dest = new nfse_webiss2_gotardo.ConsultarLoteRpsEnvio();
            dest.Prestador = new nfse_webiss2_gotardo.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_webiss2_gotardo.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_webiss2_gotardo.ItemChoiceType.Cnpj : nfse_webiss2_gotardo.ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            dest.Protocolo = orig.ConsultarLoteRpsEnvio.Protocolo;

            return dest;
        }
        public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(nfse_webiss2_gotardo.ConsultarLoteRpsResposta orig, string psXml)
        {
            // Situacao is copied first and then may be changed by the message conversion. Error
            // messages are read from the raw psXml text rather than from orig. For example, a
            // reply with Situacao 3 whose messages include code E178 comes out with Situacao 2.
            nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();
            dest.Situacao = orig.Situacao;
            sbyte ibSituacao = orig.Situacao;

            // Se a resposta for de mensagens de erro
            if (orig.Item.GetType() == typeof(nfse_webiss2_gotardo.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno(psXml, (nfsetipos.ListaMensagemRetorno)dest.Item, ref ibSituacao);
                dest.Situacao = ibSituacao;
            }
            // Se for Lista MensagemRetorno
            if (orig.Item.GetType() == typeof(nfse_webiss2_gotardo.ListaMensagemRetornoLote))
            {
                dest.Item = new nfsetipos.ListaMensagemRetornoLote();
                ConverteListaMensagemRetornoLote((nfse_webiss2_gotardo.ListaMensagemRetornoLote)orig.Item, (nfsetipos.ListaMensagemRetornoLote)dest.Item);
            }
            // Se for Lista NFSe
            else if (orig.Item.GetType() == typeof(nfse_webiss2_gotardo.ConsultarLoteRpsRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
                // Every CompNfse is converted. A ListaNfse without any CompNfse throws here.
                nfse_webiss2_gotardo.ConsultarLoteRpsRespostaListaNfse respCons = (nfse_webiss2_gotardo.ConsultarLoteRpsRespostaListaNfse)orig.Item;
                nfsetipos.tcCompNfse[] nfses = new nfsetipos.tcCompNfse[respCons.CompNfse.Length];
                for (int i = 0; i < nfses.Length; i++)
                {
                    nfses[i] = new nfsetipos.tcCompNfse();
                    nfses[i].Nfse = new nfsetipos.tcNfse();
                    // Each converted note is labelled version 2.00, regardless of the service's
                    // own version attribute.
                    nfses[i].Nfse.versao = "2.00";
                    nfses[i].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                    nfse_webiss2_gotardo.tcInfNfse nfseOrig = respCons.CompNfse[i].Nfse.InfNfse;
                    nfsetipos.tcInfNfse nfseDest = nfses[i].Nfse.InfNfse;
                    ConverteNfse(nfseOrig, nfseDest);
                }
                ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = nfses;
            }
            return dest;
        }
        public nfse_webiss2_gotardo.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.BeltaroConsultarNfseRpsEnvio orig)
        {
            // Copies the prestador and the RPS number, series and type that identify the note
            // being queried.
            nfse_webiss2_gotardo.ConsultarNfseRpsEnvio dest = new nfse_webiss2_gotardo.ConsultarNfseRpsEnvio();
            dest.Prestador = new nfse_webiss2_gotardo.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_webiss2_gotardo.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_webiss2_gotardo.ItemChoiceType.Cnpj : nfse_webiss2_gotardo.ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;
            dest.IdentificacaoRps = new nfse_webiss2_gotardo.tcIdentificacaoRps();
            dest.IdentificacaoRps.Numero = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;
            dest.IdentificacaoRps.Serie = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;

            return dest;
        }
        public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(nfse_webiss2_gotardo.ConsultarNfseRpsResposta orig)
        {
            // Handles two reply shapes, a message list and a single CompNfse. Any other item type
            // returns a reply whose Item is null.
            nfsetipos.ConsultarNfseRpsResposta dest = new nfsetipos.ConsultarNfseRpsResposta();

            // Se a resposta for de mensagens de erro
            if (orig.Item.GetType() == typeof(nfse_webiss2_gotardo.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_webiss2_gotardo.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            // Se a resposta for de tcCompNfse
            if (orig.Item.GetType() == typeof(nfse_webiss2_gotardo.tcCompNfse))
            {
                nfsetipos.tcCompNfse nfseDest = new nfsetipos.tcCompNfse();
                nfseDest.Nfse = new nfsetipos.tcNfse();
                nfseDest.Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_webiss2_gotardo.tcInfNfse nfseOrig = ((nfse_webiss2_gotardo.tcCompNfse)orig.Item).Nfse.InfNfse;
                ConverteNfse(nfseOrig, nfseDest.Nfse.InfNfse);
                dest.Item = nfseDest;
            }
            return dest;
        }
        public nfse_webiss2_gotardo.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(nfsetipos.BeltaroConsultarNfseEnvio orig)
        {
            // Copies the prestador, the first and last note numbers of the range, and the page
            // number unchanged.
            nfse_webiss2_gotardo.ConsultarNfseFaixaEnvio dest = new nfse_webiss2_gotardo.ConsultarNfseFaixaEnvio();
            dest.Prestador = new nfse_webiss2_gotardo.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_webiss2_gotardo.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_webiss2_gotardo.ItemChoiceType.Cnpj : nfse_webiss2_gotardo.ItemChoiceType.Cpf;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;
            dest.Faixa = new nfse_webiss2_gotardo.ConsultarNfseFaixaEnvioFaixa();
            dest.Faixa.NumeroNfseInicial = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;
            dest.Faixa.NumeroNfseFinal = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal;
            dest.Pagina = orig.ConsultarNfseFaixaEnvio.Pagina;

            return dest;
        }
        public nfsetipos.ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(nfse_webiss2_gotardo.ConsultarNfseFaixaResposta orig)
        {
            // The same shape as the lote conversion: a message list is copied, and each CompNfse
            // in ListaNfse is rebuilt through ConverteNfse with version 2.00.
            nfsetipos.ConsultarNfseFaixaResposta dest = new nfsetipos.ConsultarNfseFaixaResposta();

            // Se a resposta for de mensagens de erro
            if (orig.Item.GetType() == typeof(nfse_webiss2_gotardo.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_webiss2_gotardo.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            // Se for Lista NFSe
            else if (orig.Item.GetType() == typeof(nfse_webiss2_gotardo.ConsultarNfseFaixaRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();
                nfse_webiss2_gotardo.ConsultarNfseFaixaRespostaListaNfse respCons = (nfse_webiss2_gotardo.ConsultarNfseFaixaRespostaListaNfse)orig.Item;
                nfsetipos.tcCompNfse[] nfses = new nfsetipos.tcCompNfse[respCons.CompNfse.Length];
                for (int i = 0; i < nfses.Length; i++)
                {
                    nfses[i] = new nfsetipos.tcCompNfse();
                    nfses[i].Nfse = new nfsetipos.tcNfse();
                    nfses[i].Nfse.versao = "2.00";
                    nfses[i].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                    nfse_webiss2_gotardo.tcInfNfse nfseOrig = respCons.CompNfse[i].Nfse.InfNfse;
                    nfsetipos.tcInfNfse nfseDest = nfses[i].Nfse.InfNfse;
                    ConverteNfse(nfseOrig, nfseDest);
                }
                ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)dest.Item).CompNfse = nfses;
            }

            return dest;
        }
        public nfse_webiss2_gotardo.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.BeltaroCancelarNfseEnvio orig)
        {
            // CodigoCancelamentoSpecified is forced to true, so the code element is always
            // serialized, even when the source left its flag unset.
            nfse_webiss2_gotardo.CancelarNfseEnvio dest = new nfse_webiss2_gotardo.CancelarNfseEnvio();
            dest.Pedido = new nfse_webiss2_gotardo.tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new nfse_webiss2_gotardo.tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.Id = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_webiss2_gotardo.tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_webiss2_gotardo.tcCpfCnpj();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_webiss2_gotardo.ItemChoiceType.Cnpj : nfse_webiss2_gotardo.ItemChoiceType.Cpf;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
            return dest;
        }
        public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta(nfse_webiss2_gotardo.CancelarNfseResposta orig)
        {
            // Returns an empty reply (Item null) when a cancellation result carries no
            // NfseCancelamento. Only the first and only confirmation is mapped, into a one-element
            // array.
            nfsetipos.CancelarNfseResposta dest = new nfsetipos.CancelarNfseResposta();
            // Se a resposta for de eventos
            if (orig.Item.GetType() == typeof(nfse_webiss2_gotardo.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_webiss2_gotardo.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            // Se for um cancelamento
            if (orig.Item.GetType() == typeof(nfse_webiss2_gotardo.tcRetCancelamento))
            {
                nfse_webiss2_gotardo.tcRetCancelamento respOrig = (nfse_webiss2_gotardo.tcRetCancelamento)orig.Item;
                if (respOrig.NfseCancelamento == null)
                    return dest;

                nfsetipos.RetCancelamento respCanc = new nfsetipos.RetCancelamento();
                respCanc.NfseCancelamento = new nfsetipos.tcCancelamentoNfse[1];
                respCanc.NfseCancelamento[0] = new nfsetipos.tcCancelamentoNfse();
                respCanc.NfseCancelamento[0].versao = "2.00";
                nfsetipos.tcConfirmacaoCancelamento destConf = new nfsetipos.tcConfirmacaoCancelamento();
                nfse_webiss2_gotardo.tcCancelamentoNfse cancOrig = respOrig.NfseCancelamento;
                nfse_webiss2_gotardo.tcConfirmacaoCancelamento confOrig = cancOrig.Confirmacao;
                // The request echo inside the confirmation is optional. Without it, only DataHora
                // is carried over.
                if (confOrig.Pedido != null && confOrig.Pedido.InfPedidoCancelamento != null)
                {
                    destConf.Pedido = new nfsetipos.tcPedidoCancelamento();
                    destConf.Pedido.InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento();
                    nfsetipos.tcInfPedidoCancelamento infDest = destConf.Pedido.InfPedidoCancelamento;
                    nfse_webiss2_gotardo.tcInfPedidoCancelamento infOrig = confOrig.Pedido.InfPedidoCancelamento;
                    infDest.Id = infOrig.Id;
                    infDest.CodigoCancelamento = infOrig.CodigoCancelamento;
                    infDest.CodigoCancelamentoSpecified = true;
                    if (infOrig.IdentificacaoNfse != null)
                    {
                        infDest.IdentificacaoNfse = new nfsetipos.tcIdentificacaoNfse();
                        if (infOrig.IdentificacaoNfse.CpfCnpj != null)
                        {
                            infDest.IdentificacaoNfse.CpfCnpj = new nfsetipos.tcCpfCnpj();
                            // The document type is always recorded as Cnpj, whatever choice the
                            // service used.
                            infDest.IdentificacaoNfse.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                            infDest.IdentificacaoNfse.CpfCnpj.Item = infOrig.IdentificacaoNfse.CpfCnpj.Item;
                        }
                        infDest.IdentificacaoNfse.InscricaoMunicipal = infOrig.IdentificacaoNfse.InscricaoMunicipal;
                        infDest.IdentificacaoNfse.CodigoMunicipio = infOrig.IdentificacaoNfse.CodigoMunicipio;
                        infDest.IdentificacaoNfse.Numero = infOrig.IdentificacaoNfse.Numero;
                    }
                }
                destConf.DataHora = confOrig.DataHora;
                respCanc.NfseCancelamento[0].Confirmacao = destConf;
                dest.Item = respCanc;
            }
            return dest;
        }

        // Funções auxiliares do tratamento da resposta
        private void ConverteListaMensagemRetorno(nfse_webiss2_gotardo.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            // A missing or empty list leaves dest.MensagemRetorno null instead of an empty array.
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0)
                return;
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }
        private void ConverteListaMensagemRetornoLote(nfse_webiss2_gotardo.ListaMensagemRetornoLote orig, nfsetipos.ListaMensagemRetornoLote dest)
        {
            // Each lote message must carry IdentificacaoRps, because its number, series and type
            // are copied without a null check.
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0)
                return;
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();
                dest.MensagemRetorno[i].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                dest.MensagemRetorno[i].IdentificacaoRps.Numero = orig.MensagemRetorno[i].IdentificacaoRps.Numero;
                dest.MensagemRetorno[i].IdentificacaoRps.Serie = orig.MensagemRetorno[i].IdentificacaoRps.Serie;
                dest.MensagemRetorno[i].IdentificacaoRps.Tipo = orig.MensagemRetorno[i].IdentificacaoRps.Tipo;
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
            }
        }
        private void ConverteNfse(nfse_webiss2_gotardo.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            nfseDest.Id = nfseOrig.Id;
            // The note number passes through the per-CNPJ numbering rule in
            // VerificaNumeroNfseParam, keyed by the prestador's document.
            nfseDest.Numero = VerificaNumeroNfseParam(nfseOrig.PrestadorServico.IdentificacaoPrestador.CpfCnpj.Item, nfseOrig.Numero);
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;

            nfse_webiss2_gotardo.tcInfDeclaracaoPrestacaoServico infOrig = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

            // Valores da Nota
            if (infOrig.Servico != null && infOrig.Servico.Valores != null)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                // BaseCalculo, Aliquota and ValorIss are flagged as unspecified, so the serializer
                // leaves them out of the converted note.
                nfseDest.ValoresNfse.BaseCalculoSpecified = false;
                nfseDest.ValoresNfse.AliquotaSpecified = false;
                nfseDest.ValoresNfse.ValorIssSpecified = false;

                // Valor líquido da nota
                nfseDest.ValoresNfse.ValorLiquidoNfse = infOrig.Servico.Valores.ValorServicos - (infOrig.Servico.Valores.ValorPisSpecified ? infOrig.Servico.Valores.ValorPis : 0)
                                                                                               - (infOrig.Servico.Valores.ValorCofinsSpecified ? infOrig.Servico.Valores.ValorCofins : 0)
                                                                                               - (infOrig.Servico.Valores.ValorInssSpecified ? infOrig.Servico.Valores.ValorInss : 0)
                                                                                               - (infOrig.Servico.Valores.ValorIrSpecified ? infOrig.Servico.Valores.ValorIr : 0)
                                                                                               - (infOrig.Servico.Valores.ValorCsllSpecified ? infOrig.Servico.Valores.ValorCsll : 0);
            }

            nfseDest.ValorCreditoSpecified = false;

            // Endereço do prestador de serviço
            if (nfseOrig.PrestadorServico != null && nfseOrig.PrestadorServico.Endereco != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf;
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = false;
                // The CEP is converted to text because the generic address stores it as a string.
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep.ToString();
            }

            // Informações do Órgão Gerador
            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            }

            // Informações da declaração de prestação de serviço
            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
            nfsetipos.tcInfDeclaracaoPrestacaoServico infDest = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

            // Rps
            infDest.Rps = new nfsetipos.tcInfRps();
            if (infOrig.Rps != null)
            {
                if (infOrig.Rps.IdentificacaoRps != null)
                {
                    infDest.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                    infDest.Rps.IdentificacaoRps.Numero = infOrig.Rps.IdentificacaoRps.Numero;
                    infDest.Rps.IdentificacaoRps.Serie = infOrig.Rps.IdentificacaoRps.Serie;
                    infDest.Rps.IdentificacaoRps.Tipo = infOrig.Rps.IdentificacaoRps.Tipo;
                }

                CultureInfo invariante = CultureInfo.InvariantCulture;
                // Formatting to dd/MM/yyyy and parsing back with the invariant culture drops the
                // time of day. A value at 14:35 becomes midnight of the same day, with an
                // unspecified DateTimeKind.
                DateTime dtdataEmissao = DateTime.ParseExact(infOrig.Rps.DataEmissao.ToString("dd/MM/yyyy", invariante), "dd/MM/yyyy", invariante);

                infDest.Rps.DataEmissao = dtdataEmissao;

                // Status is always reported as 1, whatever the service returned.
                infDest.Rps.Status = 1;
                infDest.Rps.RpsSubstituido = null;
            }
            else
            {
                // Without an RPS, placeholder identification is used: number "0", series "0", type
                // 1. These are the same defaults MontaCompNfse writes for blank fields.
                infDest.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                infDest.Rps.IdentificacaoRps.Numero = "0";
                infDest.Rps.IdentificacaoRps.Serie = "0";
                infDest.Rps.IdentificacaoRps.Tipo = 1;
            }

            infDest.Competencia = infOrig.Competencia;

            // Serviço
            infDest.Servico = new nfsetipos.tcDadosServico();
            nfse_webiss2_gotardo.tcDadosServico servOrig = infOrig.Servico;
            nfsetipos.tcDadosServico servDest = infDest.Servico;
            // Only ValorServicos is carried over. Every optional amount is flagged unspecified, so
            // the detailed values appear only in ValoresNfse. IssRetido is also copied only inside
            // this branch.
            if (servOrig.Valores != null)
            {
                infDest.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                nfse_webiss2_gotardo.tcValoresDeclaracaoServico valoresOrig = servOrig.Valores;
                nfsetipos.tcValoresDeclaracaoServico valoresDest = servDest.Valores;
                valoresDest.ValorServicos = valoresOrig.ValorServicos;
                valoresDest.ValorDeducoesSpecified = false;
                valoresDest.ValorPisSpecified = false;
                valoresDest.ValorCofinsSpecified = false;
                valoresDest.ValorInssSpecified = false;
                valoresDest.ValorIrSpecified = false;
                valoresDest.ValorCsllSpecified = false;
                valoresDest.OutrasRetencoesSpecified = false;
                valoresDest.ValorIssSpecified = false;
                valoresDest.AliquotaSpecified = false;
                valoresDest.DescontoIncondicionadoSpecified = false;
                valoresDest.DescontoCondicionadoSpecified = false;
                servDest.IssRetido = servOrig.IssRetido;
            }
            // When ISS is withheld (IssRetido 1), the responsible party is always set to 1.
            // Otherwise ResponsavelRetencao stays unspecified.
            if (infOrig.Servico.IssRetido == 1)
            {
                servDest.ResponsavelRetencaoSpecified = true;
                servDest.ResponsavelRetencao = 1;
            }
            servDest.ItemListaServico = servOrig.ItemListaServico;
            servDest.CodigoCnaeSpecified = servOrig.CodigoCnaeSpecified;
            servDest.CodigoCnae = servOrig.CodigoCnae;
            servDest.CodigoTributacaoMunicipio = servOrig.CodigoTributacaoMunicipio;
            servDest.Discriminacao = servOrig.Discriminacao;
            servDest.CodigoMunicipio = servOrig.CodigoMunicipio;
            // A fixed country code replaces whatever the service returned.
            servDest.CodigoPais = "1058";
            servDest.ExigibilidadeISS = infOrig.Servico.ExigibilidadeISS;
            servDest.MunicipioIncidenciaSpecified = false;
            // The same rule as on sending: MunicipioIncidencia is present only for
            // ExigibilidadeISS 1, 6 or 7, and it repeats the service municipality code.
            if (servOrig.ExigibilidadeISS == 1 || servOrig.ExigibilidadeISS == 6 || servOrig.ExigibilidadeISS == 7)
            {
                servDest.MunicipioIncidenciaSpecified = true;
                servDest.MunicipioIncidencia = servOrig.CodigoMunicipio;
            }
            servDest.NumeroProcesso = null;

            // Prestador
            if (nfseOrig.PrestadorServico != null)
            {
                infDest.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                infDest.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // The prestador's document is always labelled Cnpj.
                infDest.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                infDest.Prestador.CpfCnpj.Item = nfseOrig.PrestadorServico.IdentificacaoPrestador.CpfCnpj.Item;
                infDest.Prestador.InscricaoMunicipal = nfseOrig.PrestadorServico.IdentificacaoPrestador.InscricaoMunicipal;
            }

            // Tomador
            if (infOrig.Tomador != null)
            {
                // When a taker is present, its identification and document are assumed to exist,
                // since they are dereferenced without checks.
                infDest.Tomador = new nfsetipos.tcDadosTomador();
                infDest.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                infDest.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                infDest.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = infOrig.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_webiss2_gotardo.ItemChoiceType.Cnpj ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf;
                infDest.Tomador.IdentificacaoTomador.CpfCnpj.Item = infOrig.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                infDest.Tomador.IdentificacaoTomador.InscricaoMunicipal = infOrig.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                infDest.Tomador.RazaoSocial = infOrig.Tomador.RazaoSocial;
                if (infOrig.Tomador.Endereco != null)
                {
                    infDest.Tomador.Endereco = new nfsetipos.tcEndereco();
                    infDest.Tomador.Endereco.Endereco = infOrig.Tomador.Endereco.Endereco;
                    infDest.Tomador.Endereco.Numero = infOrig.Tomador.Endereco.Numero;
                    infDest.Tomador.Endereco.Complemento = infOrig.Tomador.Endereco.Complemento;
                    infDest.Tomador.Endereco.Bairro = infOrig.Tomador.Endereco.Bairro;
                    infDest.Tomador.Endereco.CodigoMunicipioSpecified = infOrig.Tomador.Endereco.CodigoMunicipioSpecified;
                    infDest.Tomador.Endereco.CodigoMunicipio = infOrig.Tomador.Endereco.CodigoMunicipio;
                    infDest.Tomador.Endereco.Uf = infOrig.Tomador.Endereco.Uf;
                    infDest.Tomador.Endereco.CodigoPaisSpecified = false;
                    infDest.Tomador.Endereco.Cep = infOrig.Tomador.Endereco.Cep.ToString();
                }
                if (infOrig.Tomador.Contato != null)
                {
                    infDest.Tomador.Contato = new nfsetipos.tcContato();
                    infDest.Tomador.Contato.Email = infOrig.Tomador.Contato.Email;
                    infDest.Tomador.Contato.Telefone = infOrig.Tomador.Contato.Telefone;
                }
            }

            // Intermediario
            if (infOrig.Intermediario != null)
            {
                infDest.Intermediario = new nfsetipos.tcDadosIntermediario();
                infDest.Intermediario.IdentificacaoIntermediario = new nfsetipos.tcIdentificacaoIntermediario();
                infDest.Intermediario.IdentificacaoIntermediario.CpfCnpj = new nfsetipos.tcCpfCnpj();
                infDest.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName = infOrig.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName == nfse_webiss2_gotardo.ItemChoiceType.Cnpj ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf;
                infDest.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = infOrig.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item;
                infDest.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = infOrig.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal;
                infDest.Intermediario.RazaoSocial = infOrig.Intermediario.RazaoSocial;
            }

            // Construção Civil
            infDest.ConstrucaoCivil = null;
            infDest.RegimeEspecialTributacaoSpecified = false;
            infDest.OptanteSimplesNacional = infOrig.OptanteSimplesNacional;
            infDest.IncentivoFiscal = infOrig.IncentivoFiscal;
        }
        private string VerificaNumeroNfseParam(string psCnpj, string psNumeroNfse)
        {
            // The per-CNPJ setting decides the format. When it is set, the service number is
            // returned untouched; otherwise the number is handed to retornaNumeroNfse.
            if (Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(psCnpj))
            {
                return psNumeroNfse;
            }
            else
            {
                return Funcoes.FunGenericas.retornaNumeroNfse(psNumeroNfse);
            }
        }
        private string MontaCompNfse(string respPrefeitura, string cnpj)
        {
            // Rebuilds a minimal CompNfse string from one service reply, reading only the first
            // match of each tag in document order. The XML must contain at least one Numero and
            // one CodigoVerificacao. Otherwise the list indexer yields null and the InnerText
            // access throws, which the calling operation turns into an E99 reply.
            System.Xml.XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(respPrefeitura);
            // The first Numero in document order is taken as the note number. Any
            // IdentificacaoRps/Numero that appears earlier in the reply would be picked up
            // instead.
            XmlNodeList oNLNumero = doc.GetElementsByTagName("Numero", "*");
            XmlNodeList oNLIdentificacaoRps = doc.GetElementsByTagName("IdentificacaoRps", "*");
            XmlNodeList oNLInfDeclaracaoPrestServico = doc.GetElementsByTagName("InfDeclaracaoPrestacaoServico", "*");
            XmlNodeList xNLDataEmiRPS = doc.GetElementsByTagName("DataEmissaoRps", "*");
            XmlNodeList oNLOptanteSimples = doc.GetElementsByTagName("OptanteSimplesNacional", "*");
            XmlNodeList oNLNfseSubstituida = doc.GetElementsByTagName("NfseSubstituida", "*");

            // IdentificacaoRps children are read by position as number, series and type. LoadXml
            // drops whitespace-only text nodes by default, so formatting does not shift these
            // indexes.
            string numeroRPS = oNLIdentificacaoRps != null && oNLIdentificacaoRps.Count > 0 ? oNLIdentificacaoRps[0].ChildNodes[0].InnerText : "";
            string serieRPS = oNLIdentificacaoRps != null && oNLIdentificacaoRps.Count > 0 ? oNLIdentificacaoRps[0].ChildNodes[1].InnerText : "";
            string tipoRPS = oNLIdentificacaoRps != null && oNLIdentificacaoRps.Count > 0 ? oNLIdentificacaoRps[0].ChildNodes[2].InnerText : "";
            string datEmiRPS = "";

            string numero = VerificaNumeroNfseParam(cnpj, oNLNumero[0].InnerText);
            if (oNLInfDeclaracaoPrestServico != null && oNLInfDeclaracaoPrestServico.Count > 0)
            {
                // The RPS emission date is the second child of InfDeclaracaoPrestacaoServico,
                // taken by position. A DataEmissaoRps element is used only when that block is
                // absent.
                datEmiRPS = oNLInfDeclaracaoPrestServico[0].ChildNodes[1].InnerText;
            }
            else if (xNLDataEmiRPS != null && xNLDataEmiRPS.Count > 0)
            {
                datEmiRPS = xNLDataEmiRPS[0].InnerText;
            }


            string incentivoFiscal = "2";
            XmlNodeList emissao = doc.GetElementsByTagName("DataEmissao", "*");
            XmlNodeList codVer = doc.GetElementsByTagName("CodigoVerificacao", "*");

            string dtEmissao = "";
            if (emissao != null && emissao.Count > 0)
                dtEmissao = emissao[0].InnerText;
            // A 16 to 18 character timestamp, such as the 16-character form yyyy-MM-ddTHH:mm, gets
            // ":00" appended so that it carries seconds.
            if (dtEmissao.Length > 15 && dtEmissao.Length < 19)
                dtEmissao = dtEmissao + ":00";

            // With no RPS date found, the note's own emission timestamp is used instead.
            if (datEmiRPS.Equals(""))
                datEmiRPS = dtEmissao;

            // Anything shorter than 12 characters is treated as a date only. For example, a
            // 10-character yyyy-MM-dd gets "T00:00:00".
            if (datEmiRPS.Length < 12)
                datEmiRPS = datEmiRPS + "T00:00:00";

            // Values are inserted as raw InnerText without re-escaping.
            string resposta = "<CompNfse><Nfse versao=\"2.00\"><InfNfse><Numero>" + numero + "</Numero><CodigoVerificacao>" + codVer[0].InnerText + "</CodigoVerificacao><DataEmissao>" + dtEmissao + "</DataEmissao>";

            // Nota Nfse substituída
            if (oNLNfseSubstituida != null && oNLNfseSubstituida.Count > 0)
            {
                // The substituted note's number goes through the same per-CNPJ numbering rule as
                // the note's own number.
                string xNfseSubstituida = VerificaNumeroNfseParam(cnpj, oNLNfseSubstituida[0].InnerText);
                resposta = resposta + "<NfseSubstituida>" + xNfseSubstituida + "</NfseSubstituida>";
            }

            // Blank RPS fields fall back to number "0", series "0" and type "1". Status is always
            // 1, and Competencia repeats the RPS emission date.
            resposta = resposta + "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + (numeroRPS.Trim() != "" ? numeroRPS : "0") + "</Numero><Serie>"
                                                    + (serieRPS.Trim() != "" ? serieRPS : "0") + "</Serie><Tipo>"
                                                    + (tipoRPS.Trim() != "" ? tipoRPS : "1") + "</Tipo></IdentificacaoRps><DataEmissao>"
                                                    + datEmiRPS
                                                    + "</DataEmissao><Status>1</Status></Rps><Competencia>"
                                                    + datEmiRPS + "</Competencia>";
            // OptanteSimplesNacional is emitted only when the service sent it.
            if (oNLOptanteSimples != null && oNLOptanteSimples.Count > 0)
                resposta = resposta + "<OptanteSimplesNacional>" + oNLOptanteSimples[0].InnerText + "</OptanteSimplesNacional>";


            // IncentivoFiscal is always filled with the constant "2".
            resposta = resposta + "<IncentivoFiscal>" + incentivoFiscal + "</IncentivoFiscal>";

            resposta = resposta + "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";
            return resposta;
        }
        private string montaMensagemRetorno(string resposta)
        {
            // Turns service messages into a MensagemRetorno string. Children of each node are read
            // by position as code, message and correction. An empty correction gets a fixed
            // instruction text, and an empty message then takes the correction text. For a node
            // with only a code, both Mensagem and Correcao end up with the default instruction.
            System.Xml.XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(resposta);
            XmlNodeList oResultado = doc.GetElementsByTagName("Resultado", "*");
            // If any Resultado element exists, it is used exclusively, and MensagemRetorno nodes
            // in the same reply are ignored.
            if (oResultado == null || oResultado.Count == 0)
                oResultado = doc.GetElementsByTagName("MensagemRetorno", "*");
            string resp = "";
            foreach (System.Xml.XmlNode oNode in oResultado)
            {

                string xCodigo = oNode.ChildNodes.Item(0) != null ? oNode.ChildNodes.Item(0).InnerText : "";
                string xMensage = oNode.ChildNodes.Item(1) != null ? oNode.ChildNodes.Item(1).InnerText : "";
                string xCorrecao = oNode.ChildNodes.Item(2) != null ? oNode.ChildNodes.Item(2).InnerText : "";

                if (xCorrecao.Equals(""))
                    xCorrecao = "Verificar mensagem de erro e realizar a correção";

                if (xMensage.Equals(""))
                    xMensage = xCorrecao;

                resp += "<MensagemRetorno>"
                          + "<Codigo>" + xCodigo + "</Codigo>"
                          + "<Mensagem>" + xMensage + "</Mensagem>"
                          + "<Correcao>" + xCorrecao + "</Correcao>"
                      + "</MensagemRetorno>";
            }
            if (resp.Equals(""))
            {
                // Used when neither tag produced a message, so callers always get at least one
                // MensagemRetorno.
                resp = "<MensagemRetorno><Codigo>99</Codigo><Mensagem>nota não encontrado na base de dados da prefeitura</Mensagem><Correcao>Realize nova consulta!</Correcao></MensagemRetorno>";

            }
            return resp;
        }

        // Monta o retorno de cancelamento a partir do pedido enviado
        private String MontaRetCancelamento(String respPrefeitura, nfsetipos.BeltaroCancelarNfseEnvio envio)
        {
            // The confirmation is built entirely from the cancellation request and the local
            // clock. CodigoCancelamento is always written as 2, the document always goes under a
            // Cnpj element, and the version is 2.01.
            String numero = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            String CNPJ = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            // In a custom format string, 'T' is not a format specifier, so it is copied literally
            // between the date and the time.
            String DataHoraCanc = System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

            String numeroNfse = VerificaNumeroNfseParam(CNPJ, numero);
        
            String resposta = "<RetCancelamento><NfseCancelamento versao=\"2.01\"><Confirmacao><Pedido><InfPedidoCancelamento>" +
                "<IdentificacaoNfse><Numero>" + numeroNfse + "</Numero>" +
                "<CpfCnpj><Cnpj>" + CNPJ + "</Cnpj></CpfCnpj>" +
                "<InscricaoMunicipal>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + "</InscricaoMunicipal>" +
                "<CodigoMunicipio>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio.ToString() + "</CodigoMunicipio>" +
                "</IdentificacaoNfse>" +
                "<CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido>" +
                "<DataHora>"+DataHoraCanc+"</DataHora></Confirmacao></NfseCancelamento></RetCancelamento>";

            return resposta;
        }

        private void ConverteListaMensagemRetorno(string psXmlResp, nfsetipos.ListaMensagemRetorno dest, ref sbyte piSituacao)
        {
            // Reads MensagemRetorno nodes from the raw reply text by local name, sizing the array
            // to the node count. Each entry is created when its Codigo child is met, so Mensagem
            // and Correcao are written to the entry made by a Codigo earlier in the same node. A
            // Codigo of E178 sets the caller's situation to 2. A Correcao of one character or
            // fewer becomes "." ("" or "-" give "."; "Ok" is kept).
            XmlDocument xmlResp = new XmlDocument();
            xmlResp.XmlResolver = null;
            xmlResp.LoadXml(psXmlResp);
            XmlNodeList oNLMensagemRetorno = xmlResp.GetElementsByTagName("MensagemRetorno", "*");

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[oNLMensagemRetorno.Count];
            if (psXmlResp != null)
            {
                for (int i = 0; i < oNLMensagemRetorno.Count; i++)
                {
                    XmlNode oNMensagemRetorno = oNLMensagemRetorno[i];
                    string msgRetCodigo = "";
                    foreach (XmlNode oNMensagemRetAux in oNMensagemRetorno.ChildNodes)
                    {
                        if (oNMensagemRetAux.LocalName.Equals("Codigo"))
                        {
                            dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                            dest.MensagemRetorno[i].Codigo = oNMensagemRetAux.InnerText;
                            msgRetCodigo = oNMensagemRetAux.InnerText;
                            if (msgRetCodigo == "E178")
                            {
                                piSituacao = 2;
                            }
                        }
                        if (oNMensagemRetAux.LocalName.Equals("Mensagem"))
                        {
                            dest.MensagemRetorno[i].Mensagem = oNMensagemRetAux.InnerText;
                        }
                        if (oNMensagemRetAux.LocalName.Equals("Correcao"))
                        {
                            dest.MensagemRetorno[i].Correcao = ".";
                            if (oNMensagemRetAux.InnerText.Length > 1)
                            {
                                dest.MensagemRetorno[i].Correcao = oNMensagemRetAux.InnerText;
                            }
                        }
                    }
                }
            }
        }
        #endregion

    }
}
