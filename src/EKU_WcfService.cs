/*
 * Declares the JSON-over-HTTP contract of a WCF service and the plain data types it exchanges with
 * clients. Read operations are HTTP GETs that take a user number and password in the query string
 * and return lists of records. Write operations are HTTP POSTs that take a technician and password
 * in the query string and the payload as the JSON request body. The record classes carry no
 * serialization attributes, so the WCF JSON serializer maps their public read/write properties by
 * name. Only CompositeType opts in explicitly through DataContract and DataMember.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace EKU_WcfService
{
    /// <summary>
    /// Because of the DataContract attribute, only members marked DataMember are serialized;
    /// anything added without that attribute stays off the wire.
    /// </summary>
    [DataContract]
    public class CompositeType
    {
        /// <summary>
        /// The defaults apply only to instances built with new; DataContractSerializer skips
        /// constructors and field initializers when deserializing, so a member missing from
        /// incoming data leaves false or null rather than true or "Hello ".
        /// </summary>
        bool boolValue = true;
        string stringValue = "Hello ";

        /// <summary>
        /// The DataMember attribute sits on the property, not the private field, so the wire name
        /// is BoolValue.
        /// </summary>
        [DataMember]
        public bool BoolValue
        {
            get { return boolValue; }
            set { boolValue = value; }
        }

        [DataMember]
        public string StringValue
        {
            get { return stringValue; }
            set { stringValue = value; }
        }
    }

    /// <summary>
    /// Has no properties, so it serializes as an empty JSON object.
    /// </summary>
    public class ValueObjects
    {
        public ValueObjects()
        {

        }
    }

    /// <summary>
    /// Four string properties and a parameterless constructor, which the serializer needs to create
    /// instances of this attribute-free type.
    /// </summary>
    public class Chyba
    {
        public string Typ { get; set; }
        public string Text { get; set; }
        public string Text2 { get; set; }
        public string Text3 { get; set; }

        public Chyba()
        {

        }
    }

    /// <summary>
    /// The int properties are value types, so a JSON body that omits ManualneZmeneno, OK or Smazat
    /// leaves them at 0, not null; a client cannot tell "absent" from 0.
    /// </summary>
    public class KK_HZOP
    {
        public string ID { get; set; }
        public int RozborID { get; set; }
        public string Zeme { get; set; }
        public string Zvire { get; set; }
        public string Zmena { get; set; }
        public string Oteleni { get; set; }
        public string Obvod { get; set; }
        public string Pohlavi { get; set; }
        public string Prubeh { get; set; }
        public string TeleZeme { get; set; }
        public string TeleCislo { get; set; }
        public string Obojek { get; set; }
        public string Poznamka { get; set; }
        public int ManualneZmeneno { get; set; }
        public int OK { get; set; }
        public int Smazat { get; set; }

        public KK_HZOP()
        {

        }
    }

    /// <summary>
    /// The date properties are strings, so nothing here parses or checks them; their format is
    /// whatever the sender writes.
    /// </summary>
    public class KK_Rozbory
    {
        public int ID { get; set; }
        public string Staj { get; set; }
        public string DatumKontroly { get; set; }
        public string DatumOdeslani { get; set; }
        public string DatumNadoju { get; set; }
        public string Stav { get; set; }
        public int Doba { get; set; }
        public int Interval { get; set; }
        public string TechnikKod { get; set; }
        public string StajNazev { get; set; }
        public string ChovatelNazev { get; set; }
        public string Chovatel { get; set; }
        public string SB { get; set; }
        public string Mocovina { get; set; }
        public string ZakladniRozbor { get; set; }
        public string Zootechnik { get; set; }
        public string StupenKU { get; set; }
        public string ZootechnikJmeno { get; set; }
        public string Operatorka { get; set; }
        public int k305 { get; set; }
        public int PocetDojeni { get; set; }
        public int SvozMisto { get; set; }
        public string Lab { get; set; }

        public KK_Rozbory()
        {

        }
    }

    /// <summary>
    /// Mixes decimal, int and long numeric properties; a JSON value that does not fit its
    /// property's type fails deserialization of the whole request body.
    /// </summary>
    public class KK_RozborLine
    {
        public int ID { get; set; }
        public int idPDA { get; set; }
        public int RozborID { get; set; }
        public string Zmena { get; set; }
        public int Dny { get; set; }
        public string Zeme { get; set; }
        public string Cislo { get; set; }
        public decimal Mleko0 { get; set; }
        public decimal Mleko1 { get; set; }
        public decimal Mleko2 { get; set; }
        public decimal Mleko { get; set; }
        public int VzorekCislo { get; set; }
        /// <summary>
        /// long holds values beyond int.MaxValue (2,147,483,647); a 13-digit number such as
        /// 1234567890123 would overflow int but fits here.
        /// </summary>
        public long VzorekEAN { get; set; }
        public string KodZmeny { get; set; }
        public string Status { get; set; }
        public string TypVzorku { get; set; }
        public string Obojek { get; set; }
        public string Mocovina { get; set; }
        public string SB { get; set; }
        public string ZakladniRozbor { get; set; }
        public decimal MlekoPredesle { get; set; }
        public string TypVzorkuManualne { get; set; }
        public string Poznamka { get; set; }

        public KK_RozborLine()
        {

        }
    }

    public class KK_SvoznaMista
    {
        public int Id { get; set; }
        public string Misto { get; set; }
        public string Linka { get; set; }
        public string Majitel { get; set; }
        public string Poznamka { get; set; }
        public string Aktivni { get; set; }

        public KK_SvoznaMista()
        {

        }
    }

    /// <summary>
    /// Declares no constructor, so the compiler supplies the parameterless one the serializer uses.
    /// </summary>
    public class KK_Nadoje
    {
        public string Datum { get; set; }
        public string Cislo { get; set; }
        public decimal Mleko { get; set; }
        public string identifikace { get; set; }
        public string Oteleni { get; set; }
        /// <summary>
        /// Nullable, unlike the other int properties, so JSON null or an absent value stays null
        /// instead of becoming 0.
        /// </summary>
        public int? Dny { get; set; }
        public int RozborDoba { get; set; }
        public int NadojDoba { get; set; }
    }

    public class KK_Identifikace
    {
        public int ID { get; set; }
        public string Cislo { get; set; }
        public string Identifikace { get; set; }
        public string Staj { get; set; }
        public string Datum { get; set; }
    }

    /// <summary>
    /// bedny is a list reference with no initializer, so it is null when the JSON omits it; code
    /// reading it must handle both null and an empty list.
    /// </summary>
    public class Fasovani
    {
        public string technik { get; set; }
        public string misto { get; set; }
        public List<string> bedny { get; set; }
    }

    /// <summary>
    /// Same shape as Fasovani plus the rp string; bedny has the same null-when-omitted behavior.
    /// </summary>
    public class Ulozeni
    {
        public string technik { get; set; }
        public string rp { get; set; }
        public string misto { get; set; }
        public List<string> bedny { get; set; }
    }

    /// <summary>
    /// All four properties are strings, including datum, so no date format is enforced at this
    /// layer.
    /// </summary>
    public class Objednani
    {
        public string technik { get; set; }
        public string rp { get; set; }
        public string misto { get; set; }
        public string datum { get; set; }
    }

    public class KK_Kufr
    {
        public int Id { get; set; }
        public int RozborId { get; set; }
        public int KufrCislo { get; set; }
        public int RadekCislo { get; set; }
        public int SloupecCislo { get; set; }
        public string EAN { get; set; }
        public string Obojek { get; set; }
        public string CisloZvirete { get; set; }
    }

    /// <summary>
    /// Each UriTemplate binds its {name} placeholders to the method parameters of the same name;
    /// WebGet limits an operation to HTTP GET, and WebInvoke with Method POST to POST.
    /// </summary>
    [ServiceContract]
    public interface IEkuService
    {
        /// <summary>
        /// Takes no parameters; with Bare body style and JSON output the returned string is written
        /// as a bare JSON string literal.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/GetVersion", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json)]
        String GetVersion();

        /// <summary>
        /// Credentials arrive as query-string values and are URL-decoded before binding, so
        /// characters such as &amp; or + in a password must be percent-encoded by the client.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/ReceiveHZOP?cisloUzivatele={cisloUzivatele}&hesloUzivatele={hesloUzivatele}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json)]
        List<KK_HZOP> ReceiveHZOP(string cisloUzivatele, string hesloUzivatele);

        /// <summary>
        /// rozborId is an int, so WCF converts the query-string text before the method runs; a
        /// value such as "abc" fails conversion and the operation is not invoked.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/ReceiveHZOP_ID?cisloUzivatele={cisloUzivatele}&hesloUzivatele={hesloUzivatele}&rozborId={rozborId}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json)]
        List<KK_HZOP> ReceiveHZOP_ID(string cisloUzivatele, string hesloUzivatele, int rozborId);

        [OperationContract]
        [WebGet(UriTemplate = "/ReceiveRozbory?cisloUzivatele={cisloUzivatele}&hesloUzivatele={hesloUzivatele}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json)]
        List<KK_Rozbory> ReceiveRozbory(string cisloUzivatele, string hesloUzivatele);

        /// <summary>
        /// Same credential pair as the other GET operations but no rozborId filter.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/ReceiveRozborLines?cisloUzivatele={cisloUzivatele}&hesloUzivatele={hesloUzivatele}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json)]
        List<KK_RozborLine> ReceiveRozborLines(string cisloUzivatele, string hesloUzivatele);

        [OperationContract]
        [WebGet(UriTemplate = "/ReceiveSvoznaMista?cisloUzivatele={cisloUzivatele}&hesloUzivatele={hesloUzivatele}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json)]
        List<KK_SvoznaMista> ReceiveSvoznaMista(string cisloUzivatele, string hesloUzivatele);

        /// <summary>
        /// Unlike ReceiveHZOP_ID, this template spells the placeholder rozborID to match its
        /// parameter exactly.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/ReceiveNadoje?cisloUzivatele={cisloUzivatele}&hesloUzivatele={hesloUzivatele}&rozborID={rozborID}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json)]
        List<KK_Nadoje> ReceiveNadoje(string cisloUzivatele, string hesloUzivatele, int rozborID);

        [OperationContract]
        [WebGet(UriTemplate = "/ReceiveIdentifikace?cisloUzivatele={cisloUzivatele}&hesloUzivatele={hesloUzivatele}&rozborID={rozborID}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json)]
        List<KK_Identifikace> ReceiveIdentifikace(string cisloUzivatele, string hesloUzivatele, int rozborID);

        /// <summary>
        /// WebInvoke defaults to Bare body style, which permits a single body parameter; technik,
        /// heslo and rozborId come from the URI, leaving data to be read as the JSON array in the
        /// request body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/SendHzop?technik={technik}&heslo={heslo}&rozborID={rozborID}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, Method = "POST")]
        List<string> SendHzop(string technik, string heslo, int rozborId, List<KK_HZOP> data);

        /// <summary>
        /// Same binding as SendHzop, but the body is an array of KK_RozborLine objects and the
        /// result is a list of integers.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/SendRP?technik={technik}&heslo={heslo}&rozborID={rozborID}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, Method = "POST")]
        List<int> SendRP(string technik, string heslo, int rozborId, List<KK_RozborLine> data);

        /// <summary>
        /// Here the body is a single JSON object rather than an array, deserialized into one
        /// Fasovani; the result is a single bool.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/SendFasovani?technik={technik}&heslo={heslo}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, Method = "POST")]
        bool SendFasovani(string technik, string heslo, Fasovani data);

        [OperationContract]
        [WebInvoke(UriTemplate = "/SendUlozeni?technik={technik}&heslo={heslo}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, Method = "POST")]
        bool SendUlozeni(string technik, string heslo, Ulozeni data);

        [OperationContract]
        [WebInvoke(UriTemplate = "/SendObjednani?technik={technik}&heslo={heslo}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, Method = "POST")]
        bool SendObjednani(string technik, string heslo, Objednani data);

        /// <summary>
        /// The body is a JSON array of KK_Kufr objects; like SendRP, the result is a list of
        /// integers.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/SendKufr?technik={technik}&heslo={heslo}&rozborID={rozborID}", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, Method = "POST")]
        List<int> SendKufr(string technik, string heslo, int rozborId, List<KK_Kufr> data);
    }
}
