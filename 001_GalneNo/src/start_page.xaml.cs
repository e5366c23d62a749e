/*
 * Runs the program's startup window. On the first Loaded event it does the following in order:
 * builds the version label, reads service endpoints from setup_url.ini, computes workstation
 * identifiers and checks the license. A result other than 1 leads through expiry, trial or
 * activation dialogs and ends the startup flow. With a valid license, a worker thread waits two
 * seconds, then on the UI dispatcher opens the main editor, starts an update check and closes this
 * window. Public static fields carry the version, identifier and license state that this flow
 * writes and reads. The file also holds certificate-store CMS signing helpers and PKCS#11 token
 * helpers built on Pkcs11Interop.
 */
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Mime;
using System.Resources;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GalneNo.Properties;
using static c_reader.PrintElement;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace GalneNo
{
    /// <summary>
    /// StartPage_.xaml - Interaction logic
    /// </summary>
    public partial class start_page : Window
    {
        /// <summary>
        /// Set to this window in StartPage_Loaded before the network and license steps, so it stays
        /// null until the first Loaded event has run.
        /// </summary>
        public static start_page sp;

        /// <summary>
        /// Built in StartPage_Loaded from the display version, the localized "m_at" text and the
        /// release date, then shown in the ver label after the "m_version" text.
        /// </summary>
        public static string version { get; set;  } = "";

        // Online mode
        public static bool internet_conn = false;
        /// <summary>
        /// Holds the result of WpfUtils.GenerateOSWorkstationId; a null result only shows a warning
        /// and startup goes on.
        /// </summary>
        public static string PC_GUID_HASH = ""; //PC GUID
        /// <summary>
        /// Filled through the ref parameter of GenerateOSWorkstationId and later passed with
        /// SOFT_VER to the update check and the update window.
        /// </summary>
        public static string GUID_OS = ""; //PC GUID
        /// <summary>
        /// Assigned after PC_GUID_HASH inside the same try block, so if the first identifier call
        /// throws this keeps its previous value.
        /// </summary>
        public static string TRIAL_GUID_OS = ""; //PC GUID

        /// <summary>
        /// Replaced by ApplicationVersion.Display only after CheckNet and InitUpdateUrl return
        /// without throwing, and passed into GenerateOSWorkstationId as the program version.
        /// </summary>
        public static string PROG_VER = "1.0.0";
        /// <summary>
        /// Copied from PROG_VER during startup; this is the version the update service compares
        /// against.
        /// </summary>
        public static string SOFT_VER = "1.0.0";

        public static string OS_SOFT = "win";
        public static string RELEASE_DATE = "16.09.22";

        public static int TIME_TRIAL = 14; // trial length in days
        /// <summary>
        /// Null means no expiry is known; when set, the date is appended to the version label and,
        /// outside trial mode, a warning appears when 1 to 5 days remain.
        /// </summary>
        public static DateTime? date_exp = null;

        public static string days_left { get; set;  } = null;
        /// <summary>
        /// Read but not assigned in this class; when true, startup skips the expiry warning and
        /// shows the trial reminder dialog before the editor opens.
        /// </summary>
        public static bool test_lic { get; set; } = false;
        public static bool test_drop { get; set; } = false;

        public static bool LIC = false;
        /// <summary>
        /// Set to true during startup for license results -13 and -14, before the license dialog is
        /// shown.
        /// </summary>
        public static bool demo_mode = false;

        /// <summary>
        /// Restart program
        /// </summary>
        public static void RestartApp()
        {
            // Shutdown ends the WPF application, and the Windows Forms Restart call then starts a
            // new instance. It is called after a license or trial activation, so the whole startup
            // check runs again in a fresh process.
            System.Windows.Application.Current.Shutdown();
            System.Windows.Forms.Application.Restart();
        }

        /// <summary>
        /// Путь до директории 
        /// </summary>
        public static string dir
        {
            // A null or empty stored setting is replaced by the Documents\UnionLabel folder under
            // the PUBLIC environment variable and saved right away. For example, PUBLIC =
            // C:\Users\Public gives C:\Users\Public\Documents\UnionLabel, and later reads return
            // that stored value.
            get
            {
                if (GalneNo.Properties.Settings.Default.dir == null || GalneNo.Properties.Settings.Default.dir == "")
                {
                    GalneNo.Properties.Settings.Default.dir = System.IO.Path.Combine(System.IO.Path.Combine(Environment.GetEnvironmentVariable("PUBLIC"), "Documents"), "UnionLabel");
                    GalneNo.Properties.Settings.Default.Save();
                }
                return GalneNo.Properties.Settings.Default.dir;
            }
            // Each assignment is written to the user settings at once, so the new folder survives
            // a restart without a separate save.
            set 
            {
                GalneNo.Properties.Settings.Default.dir = value;
                GalneNo.Properties.Settings.Default.Save();
            }
        }


       /// <summary>
       /// Makes sure the working folder exists, then loads the service endpoints from
       /// setup_url.ini, which is looked up relative to the current working directory. Only
       /// IOException and its subclasses, such as a missing file, lead to the built-in endpoints.
       /// Any other exception, for example denied access, reaches StartPage_Loaded, which reports
       /// it and stops startup.
       /// </summary>
       public static void InitUpdateUrl()
        {
            try
            {

                // This runs inside the try, so an IOException while creating the folder also
                // switches to the built-in endpoints.
                if (!Directory.Exists(start_page.dir)) { Directory.CreateDirectory(start_page.dir); }

                // The file is read line by line in a fixed order: get license, drop license,
                // version query, update download, trial. ReadLine returns null past the end of the
                // file, so a short file leaves the remaining endpoints null.
                using (System.IO.StreamReader sr = new System.IO.StreamReader("setup_url.ini"))
                {
                    WpfUtils.GET_LICENSE = sr.ReadLine();
                    WpfUtils.PUT_LICENSE = sr.ReadLine();
                    WpfUtils.GET_VERSION = sr.ReadLine();
                    WpfUtils.LOAD_VERSION = sr.ReadLine();
                    WpfUtils.GET_TRIAL = sr.ReadLine();

                    sr.Close();
                }
            }
            catch (System.IO.IOException E)
            {
                // The error is logged and the built-in endpoints replace any values read before
                // the failure.
                Log.Write(E);
                WpfUtils.GET_LICENSE = "http://license.example/license/getlicense";
                WpfUtils.PUT_LICENSE = "http://license.example/license/droplicense";
                WpfUtils.GET_VERSION = "http://license.example/license/version";
                WpfUtils.LOAD_VERSION = "http://license.example/license/getupdate";
            }
        }

        /// <summary>
        /// Создание отсоединённой подписи CMS из строки данных
        /// </summary>
        /// <param name="dataToSign">Строка данных для подписания</param>
        /// <param name="cert">Сертификат с закрытым ключом</param>
        /// <returns>Байтовый массив с отсоединённой CMS</returns>
        private byte[] SignDetachedCms(string dataToSign, X509Certificate2 cert)
        {
            // Преобразование данных в байтовый массив
            byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(dataToSign);

            // Создание контекста CMS
            var contentInfo = new ContentInfo(dataBytes);

            // Создание подписанного сообщения с отсоединённой подписью
            var signedCms = new SignedCms(contentInfo, true); // true - разрешить отсоединённую подпись

            // Создание информации о подписанте
            var cmsSigner = new CmsSigner(cert)
            {
                IncludeOption = X509IncludeOption.EndCertOnly // Включить только конечный сертификат
            };

            // Вычисление подписи
            signedCms.ComputeSignature(cmsSigner);

            // Получение закодированного CMS (отсоединённой подписи)
            return signedCms.Encode();
        }

        /// <summary>
        /// Searches the current user's personal store for certificates whose subject contains
        /// subjectPart. The false argument means validity is not checked. The first certificate
        /// with a CSP-backed private key from the matching provider is returned. A key that is not
        /// CSP-backed gives null and is skipped, and any exception while reading a key also skips
        /// that certificate. The method throws when nothing qualifies, including when no subject
        /// matched.
        /// </summary>
        private X509Certificate2 GetCertFromToken(string subjectPart)
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                foreach (var c in store.Certificates.Find(X509FindType.FindBySubjectName, subjectPart, false))
                {
                    if (c.HasPrivateKey)
                    {
                        try
                        {
                            var pk = c.PrivateKey as ICspAsymmetricAlgorithm;
                            if (pk == null) continue;
                            var info = pk.CspKeyContainerInfo;
                            // Проверяем провайдер контейнера (КриптоПро или тип провайдера 75)
                            if (info.ProviderName.Contains("Crypto-Pro") || info.ProviderType == 75)
                            {
                                Console.WriteLine($"Контейнер: {info.KeyContainerName}, Провайдер: {info.ProviderName}");
                                return c;
                            }
                        }
                        catch { continue; }
                    }
                }
                throw new Exception("Не найден валидный сертификат с закрытым ключом от токена");
            }
        }

        // Проверка: найден ли токен и доступен ли сертификат
        private X509Certificate2 GetRutokenCert(string subjectPart)
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                // FindBySubjectName matches a substring of the subject and, with false, also
                // returns expired or untrusted certificates. Only those with a private key are
                // kept, and the first in store order is returned.
                var certs = store.Certificates
                    .Find(X509FindType.FindBySubjectName, subjectPart, false)
                    .OfType<X509Certificate2>()
                    .Where(c => c.HasPrivateKey)
                    .ToList();
                if (!certs.Any())
                {
                    throw new Exception("Сертификат не найден");
                }
                return certs.First();
            }
        }

        // Подпись CMS в Base64
        private string SignPkcs7Detached(string dataToSign, X509Certificate2 cert)
        {
            var data = Encoding.UTF8.GetBytes(dataToSign);
            var content = new ContentInfo(data);
            var cms = new SignedCms(content, detached: true);
            // IssuerAndSerialNumber identifies the signer by issuer and serial number, and
            // EndCertOnly embeds only the signer certificate, not its chain. Because the signature
            // is detached, a verifier must supply the same UTF-8 bytes of dataToSign itself.
            var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert)
            {
                IncludeOption = X509IncludeOption.EndCertOnly,
                DigestAlgorithm = new Oid("1.2.643.7.1.1.2.2") // ГОСТ Р 34.11-2012 256
            };
            cms.ComputeSignature(signer);
            byte[] cmsBytes = cms.Encode();
            // The result is the DER-encoded CMS message as Base64 text, ready for transport in a
            // string field.
            return Convert.ToBase64String(cmsBytes);
        }
        /// <summary>
        /// Produces the same detached Base64 CMS as SignPkcs7Detached, with the same digest OID. It
        /// first rejects certificates without a private key. It does not set IncludeOption, so the
        /// CmsSigner default chain handling applies instead of embedding only the end certificate.
        /// </summary>
        public string SignData(string data, X509Certificate2 cert) // Подписание строки с использованием сертификата
        {
            if (!cert.HasPrivateKey)
            {
                throw new Exception("Сертификат не содержит приватного ключа!");
            }
            // Преобразуем данные в байты
            byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(data);
            // Создаем ContentInfo для подписания
            ContentInfo contentInfo = new ContentInfo(dataBytes);

            // Создаем SignedCms (CMS структура)
            SignedCms signedCms = new SignedCms(contentInfo, detached: true);

            // Указываем алгоритм подписи (ВАЖНО! Для Рутокен)
            CmsSigner cmsSigner = new CmsSigner(cert)
            {
                DigestAlgorithm = new Oid("1.2.643.7.1.1.2.2"), // ГОСТ Р 34.11-2012 256-битный хэш
            };

            // Подписываем данные
            signedCms.ComputeSignature(cmsSigner);

            // Получаем закодированное сообщение (CMS PKCS#7)
            byte[] cmsBytes = signedCms.Encode();

            // Преобразуем в строку Base64 для передачи
            return Convert.ToBase64String(cmsBytes);
        }
        /// <summary>
        /// Prints every subject in the current user's personal store to the console, then returns
        /// the first certificate whose subject contains signerName. The search does not check
        /// validity.
        /// </summary>
        private static X509Certificate2 GetSignerCert(string signerName)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // Выводим субъекты всех сертификатов, содержащихся в хранилище.
            Console.WriteLine($"Найдены сертификаты следующих субъектов в хранилище {store.Name}:");
            foreach (X509Certificate2 cert in store.Certificates)
            {
                Console.WriteLine("\t{0}", cert.SubjectName.Name);
            }
            // Находим сертификат подписанта:
            X509Certificate2Collection collection = store.Certificates.Find(X509FindType.FindBySubjectName, signerName, false);
            Console.WriteLine("Найдено {0} сертификат(ов) в хранилище {1} для субъекта {2}", collection.Count, store.Name, signerName);
            // With no match the method returns null instead of throwing, so callers must check the
            // result.
            if (collection.Count == 0)
            {
                Console.WriteLine("Сертификат для данного примера не найден в хранилище. Выберите другой сертификат для подписи. ");
                return null;
            }
            // Закроем хранилище
            store.Close();
            // Берем первый найденный сертификат для подписи.
            return collection[0];
        }
        
        /// <summary>
        /// msg must already be an encoded SignedCms: Decode throws CryptographicException
        /// otherwise. ComputeSignature then adds one more SignerInfo to the existing ones, so the
        /// returned encoding carries every earlier signature plus the new one.
        /// </summary>
        private static byte[] AddSignature(byte[] msg, X509Certificate2 signerCert) //Добавление подписи
        {
            //Создаем объект класса  из сообщения:
            SignedCms cms = new SignedCms();
            // Decoding replaces the empty object's state with the incoming message, which must
            // happen before the new signature is computed.
            cms.Decode(msg);
            //Задаем информацию о подписчике:
            CmsSigner signer = new CmsSigner(signerCert);
            //Вычисляем подпись:
            Console.Write("Вычисляем подпись сообщения для субъекта {0} ... ", signerCert.SubjectName.Name);
            cms.ComputeSignature(signer);
            Console.WriteLine("Успешно.");
            // Кодируем данные:
            return cms.Encode();
        }
        // *********** Функция для подписи данных. ***********
        private static byte[] SignMsg(byte[] msg, X509Certificate2 signerCert)
        {
            // Создаем объект CMS для подписания.
            SignedCms cms = new SignedCms(new ContentInfo(msg));
            // Создаем объект CmsSigner для генерации подписи.
            CmsSigner signer = new CmsSigner(signerCert);
            // Создаем подпись.
            Console.Write("Вычисляем подпись сообщения для субъекта {0} ... ", signerCert.SubjectName.Name);
            // Unlike the detached helpers, this SignedCms embeds msg itself, so the encoded output
            // contains both the content and the signature.
            cms.ComputeSignature(signer);
            Console.WriteLine("Успешно.");
            // Преобразуем подписанное сообщение в массив байтов.
            return cms.Encode();
        }
        /// <summary>
        /// Возвращает первый сертификат X.509, найденный на токене.
        /// </summary>
        /// <param name="pin">PIN для доступа к токену</param>
        /// <returns>Найденный сертификат</returns>
        public X509Certificate2 GetCertificateFromToken(string pin)
        {
            // Инициализация Pkcs11InteropFactories и загрузка Pkcs11Library
            Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
            // Login throws if the PIN is wrong. Index 0 throws when no slot has a token present.
            // The SDK copy is used where it exists; elsewhere the library is found by its name, as
            // the installed Rutoken driver provides it.
            string libraryPath = "E:\\work\\rutoken-sdk-latest\\sdk\\pkcs11\\lib\\windows-x86_64\\rtpkcs11ecp.dll";
            // Single-slot flow: the first slot reporting a token is opened, the user logs in with
            // the given PIN, and the DER value of the first X.509 certificate object becomes an
            // X509Certificate2. Both the session and the library are disposed by the using blocks,
            // including when an exception is thrown.
            using (IPkcs11Library library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(
                factories, File.Exists(libraryPath) ? libraryPath : "rtpkcs11ecp.dll", AppType.MultiThreaded))
            {
                // Открытие сессии на первом слоте с токеном
                using (ISession session = library.GetSlotList(SlotsType.WithTokenPresent)[0].OpenSession(SessionType.ReadWrite))
                {
                    // Аутентификация на токене
                    session.Login(CKU.CKU_USER, pin); // PIN-код пользователя

                    // Поиск сертификатов X.509
                    List<IObjectAttribute> attributes = new List<IObjectAttribute>
                    {
                        factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                        factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509)
                    };

                    // The template matches only objects of class certificate with X.509 type;
                    // handles come back in the order the token reports them.
                    List<IObjectHandle> certificateHandles = session.FindAllObjects(attributes); // Массив сертификатов

                    // An empty result throws, so the caller never receives a null certificate.
                    if (certificateHandles.Count == 0)
                    {
                        throw new Exception("Сертификат не найден на токене");
                    }

                    // Возвращаем первый найденный сертификат
                    return new X509Certificate2(session.GetAttributeValue(certificateHandles[0], new List<CKA> { CKA.CKA_VALUE })[0].GetValueAsByteArray());
                }
            }
        }
        /// <summary>
        /// Loads the driver by file name and picks the first slot whose description contains the
        /// given text. Because the slot list includes slots without a token, a reader with no token
        /// can still be chosen. A slot whose info cannot be read counts as no match. It then lists
        /// up to 100 objects and reads five attributes of each. Every failure is written to the
        /// Windows Application event log instead of being thrown.
        /// </summary>
        private void ReadRutokenObjects()
        {
            Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
            string driverPath = "rtpkcs11ecp.dll"; // Путь к драйверу PKCS#11 для Рутокен

            try
            {
                using (IPkcs11Library library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, driverPath, AppType.MultiThreaded))
                {
                    // Находим первый доступный Token (Рутокен)
                    ISlot tokenSlot = library.GetSlotList(SlotsType.WithOrWithoutTokenPresent)
                                              .FirstOrDefault(s => { try { return s.GetSlotInfo().SlotDescription.Contains("Rutoken"); } catch { return false; } });

                    if (tokenSlot == null)
                    {
                        throw new Exception("Рутокен не обнаружен");
                    }
                    tokenSlot.GetSlotInfo();

                    using (ISession session = tokenSlot.OpenSession(SessionType.ReadWrite))
                    {
                        // Явный logout перед операциями с токеном
                        try { session.Logout(); } catch { }
                        // Логин, если требуется PIN для просмотра объектов
                         // Или вход в Рутокен через стандартный механизм, если это необходимо для сессии.
                        // В большинстве случаев, вход не требуется для просмотра сертификатов.
                        try
                        {
                            // A failed login is swallowed, and the search below runs
                            // unauthenticated. Under PKCS#11, only public objects are visible in
                            // that case.
                            session.Login(CKU.CKU_USER, "12345678");
                        }
                        catch (Pkcs11Exception)
                        {
                            // Если устройство не ждёт ввода PIN заранее, то просто пропускаем
                        }

                        // Запрашиваем ВСЕ объекты на токене, без фильтров
                        List<CKA> options = new List<CKA>
                        {
                                CKA.CKA_CLASS,
                                CKA.CKA_LABEL,
                                CKA.CKA_ID,
                                CKA.CKA_CERTIFICATE_TYPE,
                                CKA.CKA_KEY_TYPE
                        };
                        // An empty template matches every object the session may see.
                        // FindObjectsInit starts a search that must be closed by FindObjectsFinal,
                        // which the finally block guarantees; otherwise later searches on this
                        // session would fail as an operation already active.
                        session.FindObjectsInit(new List<IObjectAttribute>());
                        try
                        {
                            // Извлекаем до 100 объектов
                            foreach (IObjectHandle obj in session.FindObjects(100))
                            {
                                session.GetAttributeValue(obj, options);
                            }
                        }
                        finally
                        {
                            session.FindObjectsFinal();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("Application", $"Ошибка работы с Рутокен: {ex.Message}", EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Loads the driver from DriverPath, opens a session on the first slot with a token and
        /// logs in with pin; index 0 throws when no token is present. The first search reads class,
        /// type and label of each RSA signing key, catching read errors per key. The actual
        /// signature uses the first key found by the second template. The result is the raw
        /// signature bytes from the token, not a CMS structure.
        /// </summary>
        public byte[] SignMessage(string msg, string pin, string DriverPath)
        {
            byte[] data = Encoding.UTF8.GetBytes(msg);
            Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
            using (IPkcs11Library library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, DriverPath, AppType.SingleThreaded))
            {
                using (ISession session = library.GetSlotList(SlotsType.WithTokenPresent)[0].OpenSession(SessionType.ReadWrite))
                {                    
                    session.Login(CKU.CKU_USER, pin);
                    // Получаем хэндл закрытого ключа (если требуется найти по label/id)
                    List<IObjectAttribute> privateKeySearchTemplate = new List<IObjectAttribute>
                    {
                        factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                        factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_RSA),
                        factories.ObjectAttributeFactory.Create(CKA.CKA_SIGN, true)
                    };
                    List<IObjectHandle> foundKeys = session.FindAllObjects(privateKeySearchTemplate);
                    Console.WriteLine($"Найдено объектов: {foundKeys.Count}");                    
                    foreach (IObjectHandle keyHandle in foundKeys)
                    {
                        List<IObjectAttribute> keyAttrs = session.GetAttributeValue(keyHandle, new List<CKA> {CKA.CKA_CLASS,  CKA.CKA_KEY_TYPE,CKA.CKA_LABEL});
                                    try
                                    {
                                        keyAttrs[0].GetValueAsUlong();
                                        keyAttrs[1].GetValueAsUlong();
                                        keyAttrs[2].GetValueAsString();
                                    }
                                    catch (Exception)
                                    {
                                        // Атрибут не найден или произошла ошибка
                                    }
                    }
                    // Получаем хэндл закрытого ключа (если требуется найти по label/id)
                    List<IObjectAttribute> privateKeySearchTemplateBy = new List<IObjectAttribute>
                    {
                        factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                        factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_GOSTR3410),
                        factories.ObjectAttributeFactory.Create(CKA.CKA_SIGN, true),
                        factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true)
                    };
                    // When several keys match the second template, the first handle reported by
                    // the token is the one that signs.
                    IObjectHandle privateKey = session.FindAllObjects(privateKeySearchTemplateBy).FirstOrDefault();
                    string name = session.GetAttributeValue(privateKey, new List<CKA> { CKA.CKA_LABEL })[0].GetValueAsString();
                    byte[] signature = null;
                    // Session.Sign initializes and performs the signing in one call over the whole
                    // data array. The using block disposes the mechanism right after signing.
                    using (IMechanism signMechanism = session.Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS))
                    {
                        signature = session.Sign(signMechanism, privateKey, data);
                    }
                    // Logs out before the session is closed by the using block, so the login does
                    // not carry over to other sessions of the loaded library.
                    session.Logout();
                    return signature;
                }
            }
        }
        /// <summary>
        /// Lists every object visible after login on the first token to the console. It prints
        /// class, label and ID, plus the DER length for certificates. The driver path and PIN are
        /// fixed values inside the method.
        /// </summary>
        private void PrintTokenObjects()
        {
            string driverPath = @"C:\Windows\System32\rtpkcs11ecp.dll"; // Укажите правильный путь для вашей ОС
            string pin = "12345678"; // PIN пользователя Рутокен

            Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
            using (IPkcs11Library library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, driverPath, AppType.SingleThreaded))
            {
                // Найти слот с токеном (можно добавить проверку по описанию)
                List<ISlot> slots = library.GetSlotList(SlotsType.WithTokenPresent);
                // With no token present the method prints a message and returns without opening a
                // session.
                if (slots == null || slots.Count == 0)
                {
                    Console.WriteLine("Нет подключённого токена.");
                    return;
                }
                ISlot slot = slots[0]; // выбираем первый токен. При необходимости выбирайте по описанию.

                // Создание сессии
                using (ISession session = slot.OpenSession(SessionType.ReadOnly))
                {
                    // Аутентификация на токене
                    session.Login(CKU.CKU_USER, pin);
                                      // Пример поиска всех доступных объектов (закрытых ключей и сертификатов)
                    List<IObjectHandle> allObjects = session.FindAllObjects(new List<IObjectAttribute>()); // пустой шаблон = все объекты
                    Console.WriteLine($"Всего объектов: {allObjects.Count}");
                    foreach (IObjectHandle obj in allObjects)
                    {
                        try
                        {
                            var attrs = session.GetAttributeValue(obj, new List<CKA> { CKA.CKA_CLASS, CKA.CKA_LABEL, CKA.CKA_ID });
                            // CKA_CLASS comes back as an unsigned long and is narrowed to uint for
                            // the CKO cast. A value above the uint range throws OverflowException,
                            // which the per-object catch reports without stopping the listing.
                            CKO objClass = (CKO)Convert.ToUInt32(attrs[0].GetValueAsUlong());
                            // BitConverter.ToString writes the ID as hyphen-separated hex pairs;
                            // for example, bytes 0x01 and 0xAB print as 01-AB.
                            Console.WriteLine($"Объект: класс = {objClass}, label = {attrs[1].GetValueAsString()}, id = {BitConverter.ToString(attrs[2].GetValueAsByteArray())}");
                            if (objClass == CKO.CKO_CERTIFICATE)
                            {
                                byte[] certDer = session.GetAttributeValue(obj, new List<CKA> { CKA.CKA_VALUE })[0].GetValueAsByteArray();
                                Console.WriteLine($"  Сертификат DER-формата, длина: {certDer.Length} байт");
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Ошибка при чтении объекта: {ex.Message}");
                        }
                    }
                    // Завершение работы
                    session.Logout();
                }
            }
        }        

        public c_reader.PreviewElement gl_pelem = new c_reader.PreviewElement();
        public c_reader.PreviewElement pr_pelem = new c_reader.PreviewElement();

        /// <summary>
        /// Registering the code-pages provider here makes legacy encodings such as Windows-1251
        /// available before the Loaded handler asks for one. All other startup work waits for the
        /// Loaded event.
        /// </summary>
        public start_page()
        {
            InitializeComponent();
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Loaded += StartPage_Loaded;
        }

        /// <summary>
        /// WPF can raise Loaded more than once for the same window, so this flag keeps the license
        /// checks and editor creation from running twice.
        /// </summary>
        private bool startupFlowStarted;

        private void StartPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (startupFlowStarted)
            {
                return;
            }

            startupFlowStarted = true;
            // Looks up the code page once and discards the result. Without the provider registered
            // in the constructor, this call throws.
            Encoding.GetEncoding("Windows-1251");

            Log.Write("Старт приложения");
            DateTime dateTime = ApplicationVersion.ReleaseDate;
            // The assignment inside the expression also overwrites RELEASE_DATE, so after this
            // line it holds the write time of the program's file as dd.MM.yyyy rather than its initial
            // value. A missing resource contributes an empty string because of the
            // null-conditional.
            version = ApplicationVersion.Display + System.Windows.Application.Current.Resources["m_at"]?.ToString() + (RELEASE_DATE = dateTime.ToString("dd.MM.yyyy"));
            // A missing "m_version" resource adds nothing because of the null-conditional, so the
            // label then shows only version.
            ver.Content = System.Windows.Application.Current.Resources["m_version"]?.ToString() + version;

            // Each element type name comes from application resources: a missing key gives null,
            // while a resource that is not a string makes the cast throw.
            c_reader.PrintElement.TYPE_TEXT = (string)System.Windows.Application.Current.Resources["elem_text"];
            c_reader.PrintElement.TYPE_BAR = (string)System.Windows.Application.Current.Resources["elem_bar"];
            c_reader.PrintElement.TYPE_DATE = (string)System.Windows.Application.Current.Resources["elem_date"];
            c_reader.PrintElement.TYPE_IMG = (string)System.Windows.Application.Current.Resources["elem_img"];
            // sp is assigned before any step that can fail, so it refers to this window even when
            // startup stops early.
            sp = this;

            try
            {
                // Any exception in this block shows the "msgb_errinit1" text with the error
                // message and ends the handler. The window then stays open without a license check
                // or editor.
                internet_conn = WpfUtils.CheckNet();
                InitUpdateUrl();
                PROG_VER = ApplicationVersion.Display;
                SOFT_VER = PROG_VER;
            }
            catch (Exception E)
            {
                MessageBox.Show(Application.Current.Resources["msgb_errinit1"] as string + "\r\n" + E.Message);
                return;
            }

            try
            {
                // GUID_OS is filled through the ref argument; failures here are logged and shown,
                // but startup continues to the license check.
                PC_GUID_HASH = WpfUtils.GenerateOSWorkstationId(WpfUtils.JSON_TE_UNILABEL, ref GUID_OS, PROG_VER);
                TRIAL_GUID_OS = WpfUtils.GetTrialWorkstationId();

                if (PC_GUID_HASH == null) System.Windows.MessageBox.Show(Application.Current.Resources["msgb_errguid1"] as string);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                MessageBox.Show(Application.Current.Resources["msgb_errguid"] as string);
            }

            int res_lic = 0;
            // A result of 1 continues to the editor; every other value goes to the license dialog.
            // Before it, -11 shows LicEnd, -13 sets demo_mode and shows LicTestEnd, and -14 only
            // sets demo_mode. For example, -13 gives demo mode, the LicTestEnd dialog, then the
            // license dialog.
            res_lic = license.CheckLic();
            Log.Write($"Startup: license check result={res_lic}, trial={test_lic}");

            if (res_lic != 1)
            {
                if (res_lic == -11)
                {
                    LicEnd licendDirog = new LicEnd();
                    licendDirog.ShowDialog();
                }
                if (res_lic == -13)
                {
                    demo_mode = true;
                    LicTestEnd testlicenddirog = new LicTestEnd();
                    testlicenddirog.ShowDialog();
                }
                if (res_lic == -14)
                {
                    demo_mode = true;
                }

                license lic = new license();
                bool licenseDialogOpened = false;

                // The handler may be raised on another thread, so its work is marshalled to the UI
                // dispatcher. Invoke also runs synchronously when it is already on the UI thread.
                lic.onLic += (int ans, String err) => {
                    licenseDialogOpened = true;
                    System.Windows.Application.Current.Dispatcher.Invoke(() => {
                        Log.Write($"OnLic result: {ans}");
                        // Results -11, -1, -2 and 0 show a message with the error text, and 2
                        // shows only a resource text; each of these then shuts the application
                        // down. Results 1 and 3 show the activation window and restart the
                        // program. Any other value does nothing.
                        switch (ans)
                        {
                            case -11:

                                MessageBox.Show(Application.Current.Resources["msgb_errlic4"] as string + err);
                                System.Windows.Application.Current.Shutdown();
                                break;

                            case -1:

                                MessageBox.Show(Application.Current.Resources["msgb_errlic5"] as string + err);
                                System.Windows.Application.Current.Shutdown();
                                break;

                            case -2:

                                MessageBox.Show(Application.Current.Resources["msgb_errlic3"] as string + err);
                                System.Windows.Application.Current.Shutdown();
                                break;

                            case 0:

                                MessageBox.Show(err);
                                System.Windows.Application.Current.Shutdown();
                                break;

                            case 1:
                                WLicenseActivated wpayl = new WLicenseActivated();
                                wpayl.ShowDialog();
                                start_page.RestartApp();
                                break;

                            case 2:

                                MessageBox.Show(Application.Current.Resources["msgb_errlic8"] as string);
                                System.Windows.Application.Current.Shutdown();
                                break;

                            case 3:

                                WTrialActivated wtriall = new WTrialActivated();
                                wtriall.ShowDialog();
                                
                                start_page.RestartApp();
                                break;
                        }
                    });
                };
                lic.ShowDialog();
                // licenseDialogOpened is set only inside onLic, so it is false when the dialog
                // closed with no answer reported; in that case this window closes.
                if (!licenseDialogOpened)
                {
                    Close();
                }
                // Every result other than 1 returns here, so the editor is opened only by a later
                // start.
                return;
            }

            // Adds a second line with the "m_lic" text and the expiry in dd.MM.yyyy form.
            if (date_exp.HasValue)
            {
                ver.Content += "\r\n" + $"{Application.Current.Resources["m_lic"]} " + $"{date_exp?.ToString("dd.MM.yyyy")}";
            }

            // Only whole days between today and the expiry date are counted. Expiry 5 days ahead
            // gives 5 and shows the warning; 6 days ahead gives no warning. Expiry today gives 0,
            // and a past expiry gives a negative count, so neither is warned about here.
            if (!test_lic && date_exp.HasValue)
            {
                int days_left_warn = (date_exp.Value.Date - DateTime.Today).Days;
                if (days_left_warn > 0 && days_left_warn <= 5)
                {
                    new LicExpirationWarning(days_left_warn, test_lic).ShowDialog();
                }
            }

            if (test_lic)
            {
                Log.Write("Startup: opening trial reminder");
                LicTest testlicdirog = new LicTest();
                testlicdirog.ShowDialog();
                Log.Write("Startup: trial reminder closed");
            }

            // A modal dialog above may have shut the application down or closed this window, so
            // startup stops instead of opening the editor.
            if (System.Windows.Application.Current == null ||
                System.Windows.Application.Current.Dispatcher.HasShutdownStarted ||
                !IsLoaded)
            {
                return;
            }

            // The two-second pause runs on a separate thread, so the start window stays responsive
            // while it is shown.
            new Thread(() =>
            {
                Thread.Sleep(2000);
                // Application.Current can become null while the thread sleeps, and dispatching
                // would then fail.
                if (System.Windows.Application.Current == null)
                {
                    return;
                }

                try
                {
                    // Windows must be created on the dispatcher thread, so all UI work is sent
                    // there. If PutLanguages returns false, no editor opens but this window still
                    // closes.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (WpfUtils.PutLanguages())
                        {
                            Log.Write("Startup: creating editor");
                            MainWindow MW = new MainWindow();
                            MW.Show();
                            Log.Write("Startup: editor shown");
                            // The update check is started without awaiting and handles its own
                            // exceptions, so closing this window right after does not wait for it.
                            _ = CheckForUpdatesAsync(MW);
                        }
                        Close();
                    });
                }
                catch (Exception exception)
                {
                    // Exceptions thrown inside the dispatched work come back through Invoke and
                    // are logged here; the thread then ends.
                    Log.Write("Startup: editor initialization failed: " + exception);
                }
            }).Start();
        }

        /// <summary>
        /// ConfigureAwait(true) resumes on the UI context, so the update window can be created
        /// after the await. A null result means nothing to offer. If the editor was closed or
        /// hidden meanwhile, no window opens. Otherwise Wupdate is shown modally over the editor.
        /// All exceptions are logged rather than rethrown.
        /// </summary>
        private static async Task CheckForUpdatesAsync(Window owner)
        {
            try
            {
                UpdateInfo info = await UpdateService.CheckForUpdateAsync(GUID_OS, SOFT_VER).ConfigureAwait(true);
                if (info == null || owner == null || !owner.IsVisible)
                {
                    return;
                }

                Wupdate updateWindow = new Wupdate(info, GUID_OS, SOFT_VER)
                {
                    Owner = owner
                };
                updateWindow.ShowDialog();
            }
            catch (Exception exception)
            {
                Log.Write(exception);
            }
        }
    }
}
