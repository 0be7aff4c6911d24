/*
 * Command-line and executable-name options are turned into installer settings through a chain of
 * classes, each built from the one before it. ExeInfo reads the running executable's name and
 * folder. CommonArgs adds the general switches and an optional target folder. SetupModes picks one
 * install mode and an optional product code, and SetupArgs then locates the product state and the
 * kit's Modules, Support and Patches folders. UpdateArgs is the separate branch for patch runs.
 * Any invalid input raises FatalErrorException with a message and an exit code.
 */
using EmbeddedUI.Extensions;
using EmbeddedUI.Iso19770;
using EmbeddedUI.MsiTools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using ThisEmbedded;

namespace Setup
{
    /// <summary>
    /// Holds the entry executable's base name and folder, and lets that name stand in for
    /// command-line switches.
    /// </summary>
    class ExeInfo
    {
        public readonly string exeName;
        public readonly string exeRoot;
        public static string deletePending;
        public ExeInfo(ExeInfo o)
        {
            exeName = o.exeName;
            exeRoot = o.exeRoot;
        }

        /// <summary>
        /// Reads the entry assembly's path, so for "C:\Kit\setup_silent.exe" exeName is
        /// "setup_silent" and exeRoot is "C:\Kit". With no location both fields become empty
        /// strings, which makes the name checks below return false.
        /// </summary>
        public ExeInfo()
        {
            var eaName = Assembly.GetEntryAssembly()?.Location;
            if (eaName.IsDefined()) {
                exeName = Path.GetFileNameWithoutExtension(eaName);
                exeRoot = Path.GetDirectoryName(eaName);
            }
            else exeName = exeRoot = "";
        }
        /// <summary>
        /// The word may be a prefix or a suffix of the name, compared case-insensitively, so
        /// "update_kompas" and "kompas_update" both match "update".
        /// </summary>
        protected bool HasName(string name)
        {
            return exeName.StartsWith(name, StringComparison.OrdinalIgnoreCase) ||
                exeName.EndsWith(name, StringComparison.OrdinalIgnoreCase);
        }
        public virtual bool IsUpdate() => HasName("update");
        public virtual bool IsSilent() => HasName("silent") || HasName("quiet");
        public virtual bool IsDryRun() => HasName("dry") || HasName("readonly");

    }

    /// <summary>
    /// Adds the general switches to ExeInfo. The copy constructor lets one parsed instance seed
    /// both SetupArgs and UpdateArgs.
    /// </summary>
    class CommonArgs : ExeInfo
    {
        readonly bool silent;
        readonly bool verbose;
        readonly bool dryMode;
        readonly bool updMode;
        protected readonly string targetDir;

        public CommonArgs(CommonArgs o) : base(o)
        {
            silent    = o.silent;
            verbose   = o.verbose;
            dryMode   = o.dryMode;
            updMode   = o.updMode;
            targetDir = o.targetDir;
        }
        /// <summary>
        /// Each switch is set by either the short or the long argument, or by the executable name
        /// through the ExeInfo checks.
        /// </summary>
        public CommonArgs(string[] args, ExeInfo bo) : base(bo)
        {
            silent  = HasFlag(args, "/qn", "/quiet") || base.IsSilent();
            verbose = HasFlag(args, "/v", "/verbose");
            dryMode = HasFlag(args, "/dry", "/readonly") || base.IsDryRun();
            updMode = HasFlag(args, "/upd", "/update") || base.IsUpdate();
            // The first argument that starts with none of "{", "/" or "-" and is not the
            // ARPSYSTEMCOMPONENT=0 switch is taken as the target folder; product codes and
            // switches are skipped, and a later plain argument is ignored.
            targetDir = args.FirstOrDefault(a => !a.StartsWith("{") && !a.StartsWith("/") && !a.StartsWith("-") &&
                !a.Equals("ARPSYSTEMCOMPONENT=0", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Matches whole arguments only, ignoring case. An empty form is skipped, so HasFlag(args,
        /// "/useace", "") matches only "/useace".
        /// </summary>
        protected bool HasFlag(string[] args, string alias, string fname)
        {
            return args.Any(a => (alias.IsDefined() && a.Equals(alias, StringComparison.OrdinalIgnoreCase)) ||
                (fname.IsDefined() && a.Equals(fname, StringComparison.OrdinalIgnoreCase)));
        }

        public virtual bool IsVerbose() => verbose;
        /// <summary>
        /// These overrides replace the name-only answers of ExeInfo with the combined values from
        /// the constructor.
        /// </summary>
        public override bool IsSilent() => silent;
        public override bool IsDryRun() => dryMode;
        public override bool IsUpdate() => updMode;

        /// <summary>
        /// An explicit target folder must exist and is made absolute. Without one, the current
        /// directory is used, and exeRoot is the fallback when the current directory is undefined
        /// or missing.
        /// </summary>
        protected string GetWorkDir()
        {
            string nDir = targetDir;
            if (nDir.IsDefined()) {
                if (!System.IO.Directory.Exists(nDir))
                    throw new FatalErrorException("Задана несуществующая папка или недостаточно прав доступа.", 1639);
                nDir = Path.GetFullPath(nDir);
            } else {
                nDir = Environment.CurrentDirectory;
                if (nDir.NotDefined() || !System.IO.Directory.Exists(nDir))
                    nDir = exeRoot;
            }
            return nDir;
        }
    }

    /// <summary>
    /// Picks one installation mode from the switches and records the product code given in braces,
    /// if any.
    /// </summary>
    class SetupModes : CommonArgs
    {
        public readonly SetupMode setupMode;
        protected string targetCode;
        /// <summary>
        /// A default-mode run that names a product code also counts as maintenance.
        /// </summary>
        public virtual bool IsMaintenance()
        {
            return setupMode == SetupMode.Remove || setupMode == SetupMode.Repair || setupMode == SetupMode.Modify ||
                (setupMode == SetupMode.Default && targetCode.IsDefined());
        }

        public bool IsUninstAll
        {
            get { return (setupMode == SetupMode.Remove && targetCode.IsDefined()); }
        }

        /// <summary>
        /// ckArg checks a switch pair and also tests the executable name against the long form.
        /// </summary>
        public SetupModes(string[] args, CommonArgs bo) : base(bo)
        {
            Func<string, string, bool> ckArg = (alias, name) => {
                return HasFlag(args, alias, name) ||
                    HasName(name);
            };

            bool isRem = ckArg("/x", "/uninstall");
            bool isMod = ckArg("/m", "/modify");
            bool isFix = ckArg("/f", "/repair");
            bool isIns = ckArg("/i", "/setup");
            // This calls the CommonArgs version directly, so the update flag is still counted when
            // SetupArgs overrides IsUpdate to false.
            bool isUpd = base.IsUpdate();

            // Giving more than one mode is rejected. The install switch takes part only in this
            // count and leaves the mode at Default.
            if (new[] { isRem, isMod, isFix, isUpd, isIns }.Count(x => x) > 1)
                throw new FatalErrorException("Задано более одного режима установки.", 1639);

            // After the check above, at most one of these flags is set, so the order of this chain
            // does not change the result.
            if (isRem) setupMode = SetupMode.Remove;
            else if (isMod) setupMode = SetupMode.Modify;
            else if (isFix) setupMode = SetupMode.Repair;
            else setupMode = SetupMode.Default;

            targetCode = ParseCode(args, setupMode != SetupMode.Default);
        }

        /// <summary>
        /// Only Remove, Modify and Repair require a code. In Default mode a code is optional but
        /// must still be a valid GUID when present.
        /// </summary>
        static string ParseCode(string[] args, bool isMaintenance)
        {
            // The first argument that both starts with "{" and ends with "}" is taken; any later
            // braced arguments are ignored.
            string code = args.FirstOrDefault(a => (a.StartsWith("{") && a.EndsWith("}")));
            if (code.IsDefined() && !code.IsValidGuid()) {
                throw new FatalErrorException("Задан некорректный код продукта.", 1619);
            }
            if (isMaintenance && !code.IsDefined()) {
                throw new FatalErrorException("Не задан целевой код продукта.", 1639);
            }
            code = code.NormalizeGuid();
            return code;
        }
    }
    /// <summary>
    /// Resolves the product to act on and the folders of its installation kit.
    /// </summary>
    class SetupArgs : SetupModes
    {
        // Пути папок
        public readonly string modulesDir;    // каталог Modules
        public readonly string supportDir;    // каталог Support
        public readonly string patchesDir;    // каталог Patches\Updates
        public readonly int    majorVersion;  // мажорная версия
        public readonly string productName;   // имя продукта
        internal readonly ProductState mainState; 
        public readonly bool   useAce64;      // Использовать AceDB (64bit)

        // Типовые действия установки
        public bool upgradeAuto;           // пометка для действия Upgrade
        public bool cleanupAuto;           // пометка для удаления устаревшего

        // Доп. режимы установки
        bool forceMaintenance;       // выбран режим сопровождения
        readonly string rebaseDir;          // только для IsRebaseMode

        public readonly string workdirNote; // для писем об ошибках

        /// <summary>
        /// False when no kit folder was set, and also for viewer products, whose modulesDir is
        /// cleared in the constructor.
        /// </summary>
        public bool IsModular { get { return modulesDir != null; } }

        /// <summary>
        /// A SetupArgs run is never reported as an update, whatever the switches or the executable
        /// name say.
        /// </summary>
        public override bool IsUpdate() => false;
        /// <summary>
        /// Set to true when the product comes from a code, an installed base package or the binary
        /// registration info.
        /// </summary>
        public override bool IsMaintenance() => forceMaintenance || base.IsMaintenance();

        // Общие опции установки
        public readonly bool hideModules = true;

        /// <summary>
        /// The product state comes from one of three sources: an explicit product code, a base MSI
        /// found near the working folder, or the registration info of the working folder. Its
        /// upgrade code must belong to BaseFamily64. The kit folder then comes either from the
        /// install source (maintenance) or from the target MSI (new install).
        /// </summary>
        public SetupArgs(string[] args, CommonArgs co) : base(args, co)
        {
            bool isRebase = false;
            // The same ARPSYSTEMCOMPONENT=0 argument that the target-folder search skips switches
            // hideModules off here.
            hideModules= !HasFlag(args, "/nonsys", "ARPSYSTEMCOMPONENT=0");
            useAce64 = HasFlag(args, "/useace", "");
            isRebase = HasFlag(args, "/rebase", "");

            // определяем MSI
            if (targetCode.IsDefined()) {
                // An explicit code must refer to a product that is already installed.
                mainState = new ProductState(targetCode.ToGuid());
                if (!mainState.ProductInstalled)
                    throw new FatalErrorException("Целевой продукт не установлен или задан некорректно.", 1605);
                forceMaintenance = true;

            } else {
                // workdirNote is set only on this branch and stays null when a product code was
                // given.
                var workDir = GetWorkDir();
                workdirNote = workDir;
                var msiFilePaths = FindModules(workDir);
                if (msiFilePaths != null) {
                    // Among the MSI files found, the base module with the lowest name, ignoring
                    // case, is chosen. For example, "Base_B.msi" is picked before "base_c.msi".
                    var baseModule = msiFilePaths.Where(p => KompasInfo.IsBaseModuleName(p)).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
                    if (baseModule.IsDefined()) {
                        try {
                            var st = new ProductState(baseModule);
                            mainState = st;
                            forceMaintenance = st.PackageInstalled;
                            // An installed package whose recorded install source is missing
                            // switches to rebase mode. In that mode the folder of the found MSI
                            // replaces the recorded source.
                            if (!isRebase && st.PackageInstalled) {
                                if (st.InstallSource.NotDefined() || !System.IO.Directory.Exists(st.InstallSource))
                                    isRebase = true;
                            }
                            if (isRebase) rebaseDir = Path.GetDirectoryName(baseModule);
                        } catch (Exception ex) {
                            // The original exception is logged before it is replaced by a fatal
                            // error with a fixed message.
                            Log.Fail(ex, true);
                            throw new FatalErrorException("Не удалось открыть базовый пакет установки.", 1605);
                        }
                    } else throw new FatalErrorException("Не найден или недоступен базовый пакет установки.", 1605);
                } else {
                    // With no MSI files present, the product code and version are read from the
                    // working folder. The installed major version must equal the one recorded
                    // there.
                    var bri = KompasInfo.QueryBinRegInfo(workDir);
                    if (bri != null) {
                        forceMaintenance = true;
                        if (bri.productCode.NotDefined())
                            throw new FatalErrorException("Данный продукт установлен некорректно.", 1605);
                        mainState = new ProductState(bri.productCode.ToGuid());
                        if (!mainState.ProductInstalled)
                            throw new FatalErrorException("Данный продукт не установлен.", 1605);

                        var bris = bri.productVersion;
                        if (bris.NotDefined() || mainState.InstalledVersion == null || mainState.InstalledVersion.Major != bris.ToMajorVer()) {
                            throw new FatalErrorException("Данная версия продукта не установлена.", 1605);
                        }
                    } else throw new FatalErrorException("Не найден или не указан целевой продукт." +
                        Environment.NewLine + "Текущая папка «" + workDir + "»", 1605);
                }
            }

            {
                // Rejects products whose upgrade code is not in the BaseFamily64 list, whichever
                // path produced mainState.
                string UpgradeCode = mainState.UpgradeCode;
                if (!KompasInfo.BaseFamily64.Any(x => x.UpgradeCode.GuidEquals(UpgradeCode)))
                    throw new FatalErrorException("Задан неизвестный код продукта.", 1605);
            }

            // определяем папку с установочным комплектом
            if (forceMaintenance || (mainState.ProductInstalled && !mainState.NeedUpgrade)) {
                // 1) для обслуживания уже установленного продукта устанавливаем папку установки (sourceDir)
                string tmpDir = rebaseDir.IsDefined() ? rebaseDir : mainState.InstallSource;
                // Trailing separators are trimmed and drive roots are normalised before the
                // existence check.
                tmpDir = tmpDir.TrimPathEnd().FixDriveRoot();

                // A full uninstall can go ahead without the source folder, so its absence is only
                // fatal for other modes.
                if (!IsUninstAll) {
                    if (tmpDir.NotDefined() || !System.IO.Directory.Exists(tmpDir)) {
                        string txt = "Не найдена исходная папка комплекта установки КОМПАС. Возможно комплект установки перемещен либо недоступен.";
                        if (tmpDir.IsDefined())
                            txt += " Для продолжения работы разместите исходную папку комплекта по следующему пути: " + tmpDir.QuoteWrap('"');
                        throw new FatalErrorException(txt, 1612);
                    }
                }

                // This uses the installed name and version, not those of the package being
                // offered.
                modulesDir = tmpDir;
                productName = mainState.InstalledName;
                majorVersion = mainState.InstalledVersion.Major;

            } else {
                // 2) для штатной установки новой версии выбираем целевой MSI и устанавливаем его папку
                string Msi = mainState.TargetMsi;
                if (Msi.NotDefined() || !System.IO.File.Exists(Msi)) {
                    string txt = "Не найден или недоступен основной пакет установки";

                    if (Msi.IsDefined())
                        txt += (":" + Environment.NewLine + Environment.NewLine + Msi.QuoteWrap('"'));
                    else txt += ".";

                    throw new FatalErrorException(txt, 1610);
                }
                    
                // For a new install the kit folder is the folder that contains the target MSI.
                string tmpDir = Path.GetDirectoryName(Msi);
                modulesDir = tmpDir.TrimPathEnd().FixDriveRoot();
                productName = mainState.ProductName;
                majorVersion = mainState.ProductVersion.Major;
            }
            // Products with a major version below 23 always keep hideModules false, whatever the
            // switches say.
            if (majorVersion < 23) {
                hideModules = false;
            }

            // основная папка пакета
            string MainDir = null;
            if (modulesDir.IsDefined()) {
                string pn = modulesDir.PathFolderName();
                // If the kit folder is named Modules, its parent is the main folder, so
                // "D:\Kit\Modules" gives "D:\Kit". Any other folder is used as is.
                if (pn.IsDefined() && pn.Equals("Modules", StringComparison.OrdinalIgnoreCase)) {
                    MainDir = Path.GetDirectoryName(modulesDir.TrimPathEnd());
                } else MainDir = modulesDir;
            }
            // Viewer ?
            if (KompasInfo.IsViewerVersion(productName))
                modulesDir = null;

            // папки Support и Patches
            if (MainDir.IsDefined()) {
                // Support must exist unless the run is a full uninstall.
                MainDir = MainDir.FixDriveRoot();
                var tmp=Path.Combine(MainDir, "Support");
                if (System.IO.Directory.Exists(tmp))
                    supportDir=tmp;
                else if (!IsUninstAll)
                    throw new FileNotFoundException("Не найдена исходная папка Support.");                
                // Patches is preferred over Updates. If neither exists, patchesDir stays null, and
                // it is not looked up at all for a full uninstall.
                if (!IsUninstAll) {
                    tmp = Path.Combine(MainDir, "Patches");
                    if (!System.IO.Directory.Exists(tmp))
                        tmp = Path.Combine(MainDir, "Updates");
                    if (!System.IO.Directory.Exists(tmp))
                        tmp = null;
                    patchesDir = tmp;
                }
            }
        }

        /// <summary>
        /// MSI files in a Modules subfolder take priority over those directly in workDir. The
        /// result is null, never an empty list, when no MSI is found in either place.
        /// </summary>
        static List<string> FindModules(string workDir)
        {
            List<string> msiFilePaths = null;
            string path = Path.Combine(workDir, "Modules");
            if (System.IO.Directory.Exists(path)) {
                var qry = System.IO.Directory.EnumerateFiles(path, "*.msi");
                if (qry.Any())
                    msiFilePaths = qry.ToList();
            }
            if (msiFilePaths == null) {
                var qry = System.IO.Directory.EnumerateFiles(workDir, "*.msi");
                if (qry.Any())
                    msiFilePaths = qry.ToList();
            }
            return msiFilePaths;
        }
    }
    /// <summary>
    /// Builds the settings for a patch run, where only the patch source folder is needed.
    /// </summary>
    class UpdateArgs : CommonArgs
    {
        public readonly string sourceDir;

        /// <summary>
        /// The Updates subfolder is preferred. Modules is used only if it contains at least one
        /// .msp file; otherwise the working folder itself is the source.
        /// </summary>
        public UpdateArgs(string[] args, CommonArgs bo) : base(bo)
        {
            var workDir = GetWorkDir();
            string ModulesDir = Path.Combine(workDir, "Updates");
            if (!System.IO.Directory.Exists(ModulesDir)) {
                ModulesDir = Path.Combine(workDir, "Modules");
                if (!System.IO.Directory.Exists(ModulesDir) || !System.IO.Directory.EnumerateFiles(ModulesDir, "*.msp").Any())
                    ModulesDir = workDir;
            }
            sourceDir = ModulesDir;
        }
        public override bool IsUpdate() => true;
    }

    /// <summary>
    /// Copies the handler's InitializeErrorMessaged flag at the moment of construction, so the flag
    /// stays readable after the handler is gone.
    /// </summary>
    class EuiInitException : Exception
    {
        public readonly bool InitializeErrorMessaged;

        public EuiInitException(EmbeddedUI.EuiHandler eui)
        {
            InitializeErrorMessaged = eui.InitializeErrorMessaged;
        }
    }

    /// <summary>
    /// Carries the user-facing message together with the exit code that the installer should
    /// return.
    /// </summary>
    class FatalErrorException : Exception
    {
        public readonly int ExitCode;
        public FatalErrorException(string message, int code) : base(message) { ExitCode = code; }
    }

}
