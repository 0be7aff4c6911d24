/*
 * Holds what was read from one MSI verbose log and is serialized to XML through its XmlElement
 * members. Each Search method takes the full log text and fills properties by regular expressions.
 * SearchUpgrade has to run before SearchName, whose fallback reads UpgradeCode, and SearchStatus
 * before SearchVersion and BasicInfo, which read Status. Equals compares StartRecording only, so
 * collections treat two logs with the same start time as one entry. ProductFamily, FinalState,
 * IsSent and IsAutoColl raise PropertyChanged; the auto-properties do not.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System;

namespace Welletec.AU.InstallLogPlugin
{
    /// <summary>
    /// Класс родительского продукта, в котором системой был зафиксирован момент инсталляции с ошибкой.
    /// </summary>
    [Serializable]
    public class ProductLogFile : INotifyPropertyChanged, IEquatable<ProductLogFile>
    {

        /// <summary>
        /// Имя продукта.
        /// </summary>
        [XmlElement]
        public string Name { get; set; }
        /// <summary>
        /// Код продукта.
        /// </summary>
        [XmlElement]
        public string ProductCode { get; set; }
        /// <summary>
        /// Код обновления.
        /// </summary>
        [XmlElement]
        public string UpgradeCode { get; set; }
        /// <summary>
        /// Версия продукта.
        /// </summary>
        [XmlElement]
        public string Version { get; set; }
        /// <summary>
        /// Версия системного инсталлятора.
        /// </summary>
        [XmlElement]
        public string MsiInstallerVersion { get; set; }
        /// <summary>
        /// Путь к файлу лога инсталляции.
        /// </summary>
        [XmlElement]
        public string Location { get; set; }
        /// <summary>
        /// Тип выполняемой операции.
        /// </summary>
        [XmlElement]
        public string Status{get;set;}
        /// <summary>
        /// Семейство продукта.
        /// </summary>
        private string m_productFamily;
        /// <summary>
        /// The getter recomputes the family from UpgradeCode on each read, building a new
        /// SearchInfoProduct for the table of the OS bitness; an empty UpgradeCode gives "", while
        /// a null or unlisted one returns the last stored value.
        /// </summary>
        [XmlElement("ProductFamily")]
        public string ProductFamily
        {
            get
            {
                if (this.UpgradeCode != "")
                {
                    SearchInfoProduct search = new SearchInfoProduct();
                    foreach (KeyValuePair<string, string> product in search.KitProduct)
                    {
                        if (UpgradeCode == product.Key)
                        {
                            m_productFamily = product.Value;
                        }
                    }
                }
                else
                {
                    m_productFamily = "";
                }

                return m_productFamily;
            }
            set
            {
                // A value set here is returned only until the next read with a listed UpgradeCode,
                // which overwrites it.
                m_productFamily = value;
                OnPropertyChanged("ProductFamily");
            }
        }
        /// <summary>
        /// Время начала записи.
        /// </summary>
        [XmlElement]
        public System.DateTime StartRecording { get; set; }
        /// <summary>
        /// Время окончания записи.
        /// </summary>
        [XmlElement]
        public System.DateTime EndRecording { get; set; }
        /// <summary>
        /// Итоговое состояние инсталляции.
        /// </summary>
        private string m_finalState;
        [XmlElement]
        public string FinalState
        {
            get
            {
                return m_finalState;
            }
            set
            {
                m_finalState = value;
                OnPropertyChanged("FinalState");
            }
        }
        private bool m_isSent;
        [XmlElement]
        public bool IsSent
        {
            get
            {
                return m_isSent;
            }
            set
            {
                m_isSent = value;
                OnPropertyChanged("IsSent");
            }
        }
        private bool m_isAutoColl;
        /// <summary>
        /// PrepareWindow sets this for every product it reports on.
        /// </summary>
        [XmlElement("IsAutoColl")]
        public bool IsAutoColl
        {
            get
            {
                return m_isAutoColl;
            }
            set
            {
                m_isAutoColl = value;
                OnPropertyChanged("IsAutoColl");
            }
        }
        /// <summary>
        /// Собираем ошибки из лог-файла.
        /// </summary>
        [XmlElement("Error")]
        public List<string> Error { get; set; }
        /// <summary>
        /// Проверка на равенство.
        /// </summary>
        public bool Equals(ProductLogFile other)
        {
            // Only start times are compared, so two logs started at the same moment are equal
            // whatever their names; a null other throws NullReferenceException.
            if (this.StartRecording == other.StartRecording)
                return true;
            return false;
        }
        /// <summary>
        /// Builds the display line from Status, Name and Version: Status "Removal", Name "A" and
        /// Version "1.2" give "Удаление A (1.2)"; a Status outside the known values leaves the
        /// operation part empty and the line starts with a space.
        /// </summary>
        public string BasicInfo
        {
            get
            {
                string info = "";
                string vers = "";
                switch (Status)
                {
                    case "Installation":
                        info = "Установка";
                        break;
                    case "Removal":
                        info = "Удаление";
                        break;
                    case "Installing components":
                        info = "Установка компонентов";
                        break;
                    case "Removing components":
                        info = "Удаление компонентов";
                        break;
                    case "Recovery":
                        info = "Восстановление";
                        break;
                }
                // Update statuses carry a version suffix from SearchStatus and match no case
                // above, so they are recognized by prefix here; a null Status throws.
                if (Status.Contains("Installing the update"))
                {
                    info = "Установка обновления";
                }
                if (Status.Contains("Removing an update"))
                {
                    info = "Удаление обновления";
                }
                // "undefined" is the value SearchVersion stores when it finds no version.
                if (Version=="undefined")
                {
                    vers = "версия не определена";
                }
                else
                {
                    vers = Version;
                }
                m_basicinfo = info + " " + Name + " (" + vers + ")";
                return m_basicinfo;
            }
        }
        private string m_basicinfo;
        #region INotifyPropertyChanged
        /// <summary>
        /// Станадратное событие для методов интерфейса INotifyPropertyChanged
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Метод обработчик событий
        /// </summary>
        /// <param name="prop"></param>
        public void OnPropertyChanged([CallerMemberName] string prop = ""){if (PropertyChanged != null)PropertyChanged(this, new PropertyChangedEventArgs(prop));}


        #endregion INotifyPropertyChanged
        /// <summary>
        /// Находим ошибки с помощью регулярных выражений.
        /// </summary>
        public void SearchErrorMessages(string s)
        {
            // Takes whole lines, between two newlines, that contain "Error" followed by a space
            // and a digit or by a colon, such as "Error 2: text" or "Error: text"; the last line
            // of the text never matches because no newline follows it. Lines are trimmed, repeats
            // dropped in first-seen order, and lines containing "Note:" removed.
            this.Error = (Regex.Matches(s, @"(?<=\n).*Error( \d|:).*(?=\n)").Cast<Match>().Select(m => m.Value.Trim()).Distinct().Where(m => !m.Contains("Note:"))).ToList();
        }

        /// <summary>
        /// Находим время записи.
        /// </summary>
        public void SearchRecordingTime(string s)
        {
            // Captures the timestamp after "Verbose logging started: ": one or two day digits, two
            // month digits, four year digits, two spaces and H:mm:ss, where the dots in the
            // pattern match any separator. The double space is collapsed before DateTime.Parse
            // reads it in the current culture.
            string StartTime = Regex.Match(s, @"(?<=Verbose logging started: )((\d|\d{2}).\d{2}.\d{4}  (\d|\d{2}):\d{2}:\d{2})").ToString();
            string EndTime = Regex.Match(s, @"(?<=Verbose logging stopped: )((\d|\d{2}).\d{2}.\d{4}  (\d|\d{2}):\d{2}:\d{2})").ToString();
            // Without a start line StartRecording keeps its previous value, DateTime.MinValue on a
            // new object.
            if (StartTime != "")
            {
                this.StartRecording = DateTime.Parse(StartTime.Replace("  ", " "));
            }
            if (EndTime != "")
            {
                this.EndRecording = DateTime.Parse(EndTime.Replace("  ", " "));
            }
            else
            {
                // Without a stop line the end time comes from the last non-empty line. lineCounter
                // starts at 1, so the first pass rereads the last element: for text ending
                // "12:30:05\r\n" the split leaves "" last, the loop checks it again, then reads
                // the element before it. Text of only empty lines drives the index below zero and
                // throws.
                List<string> logLines = s.Split('\n').ToList();
                string correctLine = logLines[logLines.Count - 1].Replace("\n", "").Replace("\r", "");
                int lineCounter = 1;
                while (correctLine == "")
                {
                    correctLine = logLines[logLines.Count - lineCounter].Replace("\n", "").Replace("\r", "");
                    lineCounter++;
                }
                // First hh:mm:ss on that line, such as "12:30:05"; empty when the line holds none.
                EndTime = Regex.Match(correctLine, @"\d{2}:\d{2}:\d{2}").ToString();
                // Joins the start date with that time, writing the date in the current culture's
                // short pattern so the outer DateTime.Parse reads it back; an empty StartTime
                // makes the inner Parse throw FormatException.
                this.EndRecording = DateTime.Parse(String.Format("{0:d} {1}", DateTime.Parse(StartTime).Date, EndTime));
            }
        }
        /// <summary>
        /// Собираем итоговое состояние инсталляции.
        /// </summary>
        public void SearchFinalState(string s)
        {
            // Text after "MainEngineThread is returning " to the line end, trimmed of the line
            // break; empty when the log has no such line.
            this.FinalState = Regex.Match(s, @"(?<=MainEngineThread is returning )(.*)\n").ToString().Trim();
        }
        /// <summary>
        /// Собираем ключ обновления.
        /// </summary>
        public void SearchUpgrade(string s)
        {
            // The bracket is a character class, so "UpgradeCode" followed by one space, '=', '(',
            // ')', '|' or apostrophe starts the match, which runs to the line end; braces and line
            // breaks are trimmed from both ends. For "UpgradeCode =
            // {XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX}" the hyphen pattern then lands on the 36
            // characters inside the braces; no match leaves "".
            string mess = Regex.Match(s, @"UpgradeCode[( =)|(=)|( = )|( ')].*\n").Value.Trim(new Char[] { '{', '}', '\r', '\n' });
            this.UpgradeCode = Regex.Match(mess, @".{8}-.{4}-.{4}-.{4}-.{12}").Value;

            // Also sets ProductFamily when the code is listed in KitProduct, which raises
            // PropertyChanged for it.
            if (this.UpgradeCode != "")
            {
                SearchInfoProduct search = new SearchInfoProduct();
                foreach (KeyValuePair<string, string> product in search.KitProduct)
                {
                    if (this.UpgradeCode == product.Key)
                    {
                        this.ProductFamily = product.Value;
                    }
                }
            }
        }
        /// <summary>
        /// Собираем код продукта.
        /// </summary>
        public void SearchCode(string s)
        {
            // Same extraction as in SearchUpgrade, applied to the ProductCode line.
            string mes = Regex.Match(s, @"ProductCode[( =)|(=)|( = )|( ')].*\n").Value.Trim(new Char[] { '{', '}', '\r', '\n' });
            this.ProductCode = Regex.Match(mes, @".{8}-.{4}-.{4}-.{4}-.{12}").Value;
        }
        /// <summary>
        /// Определяем тип операции.
        /// </summary>
        public void SearchStatus(string s)
        {
            string removeAll = Regex.Match(s, @"REMOVE(=| = )ALL").ToString();
            // REMOVE= followed by anything but ALL, i.e. a removal of chosen features. The word
            // boundary keeps MSIPATCHREMOVE= of a patch removal out.
            string removeFeatures = Regex.Match(s, @"\bREMOVE=((?!ALL)).*( |$)").ToString();

            string recache = Regex.Match(s, @"Attempting to recache package via ProductCode").ToString();
            string absentToLocal = Regex.Match(s, @"Absent;\s*Request: Local;\s*Action: Local").ToString();
            string installedMark = Regex.Match(s, @"is installed").ToString();

            string sequencePatches = Regex.Match(s, @"SequencePatches").ToString();
            string restrictionPolicy = Regex.Match(s, @"SOFTWARE RESTRICTION POLICY").ToString();
            string patchRemove = Regex.Match(s, @"MSIPATCHREMOVE=").ToString();


            // Each later check overwrites Status, so precedence from lowest to highest is
            // recovery, update removal, component removal, component installation, update
            // installation and full removal; with none matched the result is "Installation".
            this.Status = "";
            if (!string.IsNullOrWhiteSpace(recache) && recache == "Attempting to recache package via ProductCode")
                Status = "Recovery";
            if (!string.IsNullOrWhiteSpace(sequencePatches) && patchRemove == "MSIPATCHREMOVE=" && (sequencePatches == "SequencePatches"))
            {
                string removedVersion;
                // Takes the rest of the first line after "PatchRegister"; if it contains
                // "NewState=1,OldState=2", only the text after the first 'v' up to the next space
                // is kept, otherwise the whole rest of the line becomes the suffix.
                removedVersion = Regex.Match(s, @"(?<=PatchRegister)(.+?)$", RegexOptions.Multiline).ToString();
                if (removedVersion.Contains("NewState=1,OldState=2"))
                    removedVersion = Regex.Match(removedVersion, @"(?<=v)(.+?) ").ToString();

                Status = "Removing an update " + removedVersion;
            }
            if (!string.IsNullOrWhiteSpace(removeFeatures))
                this.Status = "Removing components";//Удаление компонентов
            // Both markers are needed: a component going from Absent to Local and the phrase "is
            // installed" anywhere in the log.
            if (!string.IsNullOrWhiteSpace(absentToLocal) && !string.IsNullOrWhiteSpace(installedMark))
                this.Status = "Installing components";//Установка компонентов
            if (!string.IsNullOrWhiteSpace(sequencePatches) && (sequencePatches == "SequencePatches") && (restrictionPolicy == "SOFTWARE RESTRICTION POLICY"))
            {
                string updateVersion;
                // The version is first taken as the text after the first 'V' on the "Найден
                // продукт:" line. Failing that, the PatchRegister line is used as for update
                // removal but with "NewState=5,OldState=2", and otherwise the text after "Product
                // version: " up to the last comma on the line, commas removed.
                updateVersion = Regex.Match(s, @"(?<=Найден продукт:)(.*)$", RegexOptions.Multiline).ToString();
                updateVersion = Regex.Match(updateVersion, @"((?<=V)(.*)$)").ToString().Replace("\n", "");
                if (String.IsNullOrEmpty(updateVersion))
           {
               updateVersion = Regex.Match(s, @"(?<=PatchRegister)(.*)$", RegexOptions.Multiline).ToString();
               if (updateVersion.Contains("NewState=5,OldState=2"))
                   updateVersion = Regex.Match(updateVersion, @"(?<=v)(.+?) ").ToString(); //versia
               else
               {
                   updateVersion = Regex.Match(s, @"(?<=Product version: )(.*),").ToString().Replace(",","");

               }
           }
                this.Status = "Installing the update " + updateVersion;//Установка обновления

                //Новый сценарий, патч без изменения состояния через инсталлятор майкрософт    
            }
            // Checked last, so a full removal overrides every other status found in the same log.
            if (!string.IsNullOrWhiteSpace(removeAll))
                if (((removeAll == "REMOVE=ALL") || (removeAll == "REMOVE = ALL")))
                    this.Status = "Removal";//Удаление приложения полностью
            if (string.IsNullOrEmpty(this.Status))
                this.Status = "Installation";
        }
        /// <summary>
        /// Собираем версию системного инсталлера.
        /// </summary>
        public void SearchMsiInstallerVersion(string s)
        {
            string mess = Regex.Match(s, @"SHIP UNICODE (\d.\d*.\d*.\d*)").ToString();
            this.MsiInstallerVersion = Regex.Match(mess, @"(\d.\d*.\d*.\d*)").ToString().Trim();
        }
        /// <summary>
        /// Собираем версию.
        /// </summary>
        public void SearchVersion(string s)
        {
            // Новый сценарий, ловим версию патча
            string mess = Regex.Match(s, @"(?<=VersionString=)(.+?),|(?<=ProductVersion =).*|(?<=Версия:)(.+?) ").ToString();
            // If the "Найден продукт:" line has text after a 'V', that text is the version for
            // ordinary operations, while update installs and removals still take mess. Without it,
            // mess is used, or "undefined" when mess is empty too. mess is the first of: text
            // after "VersionString=" up to and including a comma, the rest of a "ProductVersion ="
            // line, or text after "Версия:" up to a space.
            string foundVersion = Regex.Match(s, @"(?<=Найден продукт:)(.+?)$", RegexOptions.Multiline).ToString();
            foundVersion = Regex.Match(foundVersion, @"(?<=V)(.+?)$").ToString().Trim();
            if (!string.IsNullOrEmpty(foundVersion))
            {
                // Reads Status, which is null until SearchStatus has run and would throw here.
                if (Status.Contains("Installing the update") || Status.Contains("Removing an update"))
                {
                    this.Version = mess.Trim() ?? "";
                }
                else
                {
                    this.Version = foundVersion.Trim() ?? "";
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(mess))
                {
                    this.Version = mess.Trim() ?? "";
                }
                else
                {
                    this.Version = "undefined";
                }
            }
            // Strips surrounding spaces, commas and trailing dots, so "1.2.3," becomes "1.2.3";
            // "undefined" passes unchanged.
            this.Version = this.Version.Trim().Trim(new Char[] { ',' }).TrimEnd('.');

        }
        /// <summary>
        /// Берем имя продукта из msi файла.
        /// </summary>
        public void SearchName(string s, Dictionary<string, string> KitProduct)
        {
            
            // Singleline lets the lazy match cross lines until the first comma, newline, or any
            // character followed by "msi"; the "ProductName = " form is tried before
            // "ProductName=".
            string mess = Regex.Match(s, "(?<=ProductName( = )).+?(,|.msi|\\n)", RegexOptions.Singleline).ToString();
            if (string.IsNullOrEmpty(mess))
                mess = Regex.Match(s, "(?<=ProductName(=)).+?(,|.msi|\\n)", RegexOptions.Singleline).ToString();
            if (!string.IsNullOrEmpty(mess))
            {

                // After trimming commas, '=', trailing '-' and whitespace, a leading space and one
                // trailing character that is not a letter or digit are removed; a name trimmed to
                // nothing makes the index on the next line throw.
                this.Name = mess.Trim().Trim(new Char[] { ',' }).Trim(new Char[] {'='}).TrimEnd('-').TrimEnd();
                if (this.Name[0] == ' ')
                    this.Name = this.Name.Remove(0, 1);
                if (!char.IsLetterOrDigit(this.Name[this.Name.Length - 1]))
                    this.Name = this.Name.Remove(this.Name.Length - 1);
            }
            else
            {
                // Falls back to the listed name for UpgradeCode, so it only finds one after
                // SearchUpgrade has run.
                foreach (KeyValuePair<string, string> product in KitProduct)
                    if (this.UpgradeCode == product.Key)
                        this.Name = product.Value;
            }
        }
    }
}
