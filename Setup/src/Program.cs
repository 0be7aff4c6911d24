using System;

namespace Setup
{
    enum SetupMode { Default, Remove, Repair, Modify }

    static class Program
    {
        /// <summary>
        /// Разбирает ключи и имя программы и печатает найденное; при ошибке возвращает код Windows Installer.
        /// </summary>
        static int Main(string[] args)
        {
            var co = new CommonArgs(args, new ExeInfo());
            try {
                if (co.IsUpdate()) {
                    new SetupModes(args, co); // обновление вместе с другим режимом или неверный код продукта
                    Console.WriteLine("Обновление из папки: " + new UpdateArgs(args, co).sourceDir);
                } else {
                    var sa = new SetupArgs(args, co);
                    Console.WriteLine("Режим: " + sa.setupMode + (sa.IsMaintenance() ? ", сопровождение" : ", установка") +
                        (sa.IsDryRun() ? ", без изменений" : "") + (sa.IsSilent() ? ", без интерфейса" : "") +
                        (sa.IsVerbose() ? ", подробно" : "") + (sa.hideModules ? "" : ", модули видимы") + (sa.useAce64 ? ", AceDB (64bit)" : ""));
                    Console.WriteLine("Продукт: " + sa.productName + ", версия " + sa.majorVersion);
                    Console.WriteLine("Пакеты: " + sa.modulesDir);
                    Console.WriteLine("Support: " + sa.supportDir);
                    Console.WriteLine("Patches: " + sa.patchesDir);
                }
                return 0;
            } catch (Exception ex) {
                // Ошибка без кода Windows Installer (например, нет папки Support) завершается кодом 1603
                int code = (ex as FatalErrorException)?.ExitCode ?? 1603;
                if (!co.IsSilent())
                    Console.Error.WriteLine(ex.Message + " (код " + code + ")");
                return code;
            }
        }
    }
}
