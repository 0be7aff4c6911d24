/*
 * Recognizes an MSI log as belonging to a listed product by its UpgradeCode and adds the parsed
 * ProductLogFile to a caller's collection. ProductDefinition reads the file, runs SearchUpgrade on
 * a worker thread and looks the code up in KitProduct, whose table depends on OS bitness. On a
 * match, SearchProductProperty runs the remaining parsers and inserts the product at the index
 * from BinarySearch. Both methods swallow every exception, so a failed read or parse leaves the
 * collection unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Welletec.AU.InstallLogPlugin
{
    public class SearchInfoProduct
    {
        /// <summary>
        /// Определяем разрядность системы  
        /// </summary>
        public Dictionary<string, string> KitProduct
        {
            // Returns the x64 table on a 64-bit OS and the x86 table otherwise; assigned values
            // are discarded.
            get
            {
                if (Environment.Is64BitOperatingSystem)
                    return x64;
                return x86;
            }
            set
            {
            }
        }

        /// <summary>
        /// Returns an insertion index within [left, right] for a collection ordered newest
        /// StartRecording first, since an earlier middle element sends the search left. For 10:30,
        /// 10:20, 10:10 and a new 10:15: mid 1 holds 10:20, so the search moves to [2, 3), where
        /// 10:10 is not later than 10:15 and 2 is returned. An empty range returns left.
        /// </summary>
        public static int BinarySearch(ObservableCollection<ProductLogFile> collection, ProductLogFile log, int left, int right)
        {
            int mid = left + (right - left) / 2;

            if (left >= right) return left;
             
            if (Math.Abs(left - right) == 1)
            {
                if (collection[left].StartRecording > log.StartRecording)
                    return right;
                return left;
            }
            
            if (collection[mid].StartRecording == log.StartRecording)
                return mid;
            
            if (collection[mid].StartRecording < log.StartRecording)
                return BinarySearch(collection, log, left, mid);
            
            return BinarySearch(collection, log, mid + 1, right);
        }
        
        /// <summary>
        /// Определяем какой продукт инсталлировался, чтобы записать его в соответсвующую коллекцию.
        /// </summary>
        private async Task SearchProductProperty(ProductLogFile foundProduct, string allText, string filter, ObservableCollection<ProductLogFile> Collection, bool colExists)
        {
            try
            {
                // Parsing runs off the caller's thread; the insertion after the await resumes on
                // the caller's context when it has one.
                await Task.Run(() =>
                {
                    // SearchUpgrade has already run in ProductDefinition, so SearchName can fall
                    // back on UpgradeCode. SearchVersion reads Status, so SearchStatus runs first.
                    foundProduct.SearchStatus(allText);
                    // Parallel.Invoke rethrows any parser's exception wrapped in
                    // AggregateException, which the catch below swallows, so that product is not
                    // inserted.
                    Parallel.Invoke(
                        () => { foundProduct.SearchErrorMessages(allText); },
                        () => { foundProduct.SearchFinalState(allText); },
                        () => { foundProduct.SearchName(allText, KitProduct); },
                        () => { foundProduct.SearchCode(allText); },
                        () => { foundProduct.SearchVersion(allText); },
                        () => { foundProduct.SearchMsiInstallerVersion(allText); },
                        () => { foundProduct.SearchRecordingTime(allText); }
                    );
                    
                });

                // IndexOf compares through ProductLogFile.Equals, so a log whose start time is
                // already present is skipped.
                if (Collection.IndexOf(foundProduct) == -1)
                {
                    //заполнение коллекции для режима исследователя
                    if (filter != "-" && foundProduct.Name.Contains(filter))
                    {
                        Collection.Add(foundProduct);
                        return;
                    }
                    
                    // Under a filter, a non-matching product is still inserted in order when
                    // colExists is true.
                    if (filter == "-" || colExists) //заполнение основной коллекции
                    {
                        int index = BinarySearch(Collection, foundProduct, 0, Collection.Count);
                        Collection.Insert(index, foundProduct);
                    }
                    
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception) { }
        }
        /// <summary>
        /// Основной метод поиска и вывода в окна. -
        /// </summary>
        public async Task<ObservableCollection<ProductLogFile>> ProductDefinition(string logLocation, string filter, ObservableCollection<ProductLogFile> Collection, bool colExists)
        {
            try
            {
                ProductLogFile foundProduct = new ProductLogFile();
                // A missing or unreadable file throws here, and the collection is returned as it
                // was.
                string allText = System.IO.File.ReadAllText(logLocation);
                foundProduct.Location = logLocation;
                await Task.Run(() => { foundProduct.SearchUpgrade(allText); });
                foreach (KeyValuePair<string, string> product in this.KitProduct.Skip(1)) // "-" Пропускаем
                {

                    // Only upgrade codes listed in KitProduct lead to parsing; any other log
                    // leaves the collection untouched.
                    if (product.Key == foundProduct.UpgradeCode)
                    {
                        await SearchProductProperty(foundProduct, allText, filter, Collection, colExists);
                        break;
                    }
                }

            }
            catch (OperationCanceledException) { }
            catch (Exception) { }

            // Returns the same collection that was passed in, filled in place.
            return Collection;
        }
        /// <summary>
        /// x86
        /// </summary>
        private readonly Dictionary<string, string> x86 = new Dictionary<string, string>()
        {
            {"-", "Все журналы" },
            { "B04189D2-AEC9-4FEF-9FCD-4E4D67B6AD80","КОМПАС-3D"},
            { "C62E411C-7A5F-4027-81A1-FBEF306C14B2", "КОМПАС-3D Home"},
            { "78F6B5DB-0841-4E8D-AA3D-2A9EB26B4D66", "КОМПАС-3D Study"},
            { "FF559816-3E72-47CC-BA3F-369ADB2FFCD3", "КОМПАС-3D Viewer"}
        };
        /// <summary>
        /// x64
        /// </summary>
        private readonly Dictionary<string, string> x64 = new Dictionary<string, string>()
        {
            {"-", "Все журналы" },
            { "0146A633-6714-43C0-9C89-71BFFB619700","КОМПАС-3D"},
            { "644D58C8-D317-4E4C-8C36-810665E803E8", "КОМПАС-3D Home"},
            { "AA8ACACA-ABBE-4CA7-BE5A-BB9C50624912", "КОМПАС-3D Study"},
            { "F344813A-7FCF-4E35-8DE2-7019F5010D42", "КОМПАС-3D Viewer"},
            { "487AC595-A569-4A96-9537-15ECF724F52E", "КОМПАС-3D: AEC"},
            { "09ACC35B-32E7-4863-9FE2-EFC1BCD54A12", "КОМПАС-3D: ESEMCatalogs"},
            { "EA0CDED5-CF49-4C3B-B568-D6A0618976C2", "КОМПАС-3D: Polynom lib"},
            { "C8E37B27-8B97-4186-AE50-B5AF7DD69563", "КОМПАС-3D: Thesis"},
            { "FE0B431B-A6CF-4FDA-B85A-D12F85A7D7D9", "КОМПАС-3D: Shaft"},
            { "9F04333F-ADD5-47B8-A716-BDBCA85B3F0B", "КОМПАС-3D: KompasFlow"},
            { "CE7CF38C-82E8-4599-B2C5-9601D9B00F9B", "КОМПАС-3D: Cadex"},
            { "A4D1DF1A-1336-46A7-B3E4-027D899C2F60", "КОМПАС-3D: APM FEM"},
            { "EB51C09B-F00D-40BA-94F3-9BEF072B3C47", "КОМПАС-3D: Measurement"}
        };
    }
}
