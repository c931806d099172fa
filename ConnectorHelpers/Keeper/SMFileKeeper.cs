/*
 * Watches a folder for a named file and parses it into inventory, price-check or invoice records
 * when it is created. WatchStart subscribes one of four handlers to the Created event of a single
 * static watcher. If the file already exists at start, that handler runs at once. Each handler
 * parses the file through SuperKitMobileHelper, passes non-empty lists to the callbacks stored by
 * the Start method, and then deletes the file. A static lock per handler kind serializes work.
 * Stop and Dispose set a flag that only the file-release wait checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ConnectorHelpers.SuperKitMobile;
using ConnectorHelpers.SuperKitMobile.Models;
using ConnectorHelpers.Keeper;

namespace ConnectorHelpers.Keeper {
    public delegate void OnFileChangeHandler(object source, FileSystemEventArgs e, object lockObj);
    /// <summary>
    /// Receives the parsed records. The keeper only invokes it with a non-empty list.
    /// </summary>
    public delegate void OnFileLoadEvent<T>(List<T> documents = null);

    public class SMFileKeeper : IDisposable {
        /// <summary>
        /// Static, so every SMFileKeeper instance shares one watcher. Each WatchStart disposes it
        /// and creates a new one, so only the most recent Start call keeps watching.
        /// </summary>
        private static FileSystemWatcher fsWatcher = new FileSystemWatcher();
        /// <summary>
        /// One static lock per handler kind. Files of the same kind are processed one at a time,
        /// even across instances, while different kinds can run in parallel.
        /// </summary>
        static Object _inventLock = new Object();
        static Object _priceCheckLock = new Object();
        static Object _invoiceLock = new Object();
        static Object _exchangeLock = new Object();
        /// <summary>
        /// Set by Stop and Dispose. Only WaitForFile reads it, so it cuts short a pending wait and
        /// does not detach the watcher.
        /// </summary>
        private bool cancel;
        /// <summary>
        /// Set by the Start methods and read when a file arrives. The combined handler uses all
        /// three; each single-kind handler uses only its own.
        /// </summary>
        private OnFileLoadEvent<SmInvoiceIncoming> _onInvoiceIncomingLoad;
        private OnFileLoadEvent<SmProduct> _onInventoryLoad;
        private OnFileLoadEvent<SmProduct> _onPriceCheckLoad;

        public SMFileKeeper() {
            cancel = false;
        }

        /// <summary>
        /// Disposes the shared static watcher, which also stops watching started through any other
        /// instance.
        /// </summary>
        public void Dispose() {
            if (fsWatcher != null) {
                fsWatcher.EnableRaisingEvents = false;
                fsWatcher.Dispose();
            }

            cancel = true;
        }

        /// <summary>
        /// Assigns all three callbacks, so any left out become null. Their part of the file is
        /// still parsed, then dropped.
        /// </summary>
        public void StartWatch(string path, string fileName, OnFileLoadEvent<SmProduct> onLoadInventoryEvent = null, OnFileLoadEvent<SmProduct> onLoadPriceCheckEvent = null, OnFileLoadEvent<SmInvoiceIncoming> onLoadInvoiceEvent = null) {
            Log.Write("Запуск потока наблюдения за входящими файлами...", Const.LOGGER_LEVEL_INFO);
            _onInventoryLoad = onLoadInventoryEvent;
            _onPriceCheckLoad = onLoadPriceCheckEvent;
            _onInvoiceIncomingLoad = onLoadInvoiceEvent;

            WatchStart(path, fileName, OnExchangeFileChange);
        }

        /// <summary>
        /// Replaces only this callback, but WatchStart replaces whatever watcher was running
        /// before.
        /// </summary>
        public void StartWatchInvoice(string path, string fileName, OnFileLoadEvent<SmInvoiceIncoming> onLoadEvent = null) {
            _onInvoiceIncomingLoad = onLoadEvent;
            WatchStart(path, fileName, OnInvoiceFileChange);
        }

        public void StartWatchInventory(string path, string fileName, OnFileLoadEvent<SmProduct> onLoadEvent = null) {
            _onInventoryLoad = onLoadEvent;
            WatchStart(path, fileName, OnInventoryFileChange);
        }

        public void StartWatchPriceCheck(string path, string fileName, OnFileLoadEvent<SmProduct> onLoadEvent = null) {
            _onPriceCheckLoad = onLoadEvent;
            WatchStart(path, fileName, OnPriceCheckFileChange);
        }

        public void Stop() {
            cancel = true;
        }

        /// <summary>
        /// The combined handler: waits for the writer to release the file, then extracts all three
        /// record kinds from the same file.
        /// </summary>
        private void OnExchangeFileChange(object sender, FileSystemEventArgs e) {
            lock (_exchangeLock) {
                var fullpath = e.FullPath;
                Log.Write($"Обнаружен входящий файл импорта из СуперМаг: {fullpath}", Const.LOGGER_LEVEL_INFO);

                try {
                    // On timeout or cancel, the file stays on disk. It is processed again the next
                    // time WatchStart runs while it exists.
                    if (WaitForFile(fullpath)) {
                        // The file is parsed three times, once per kind. Any of the lists may be
                        // empty.
                        var Products = SuperKitMobileHelper.GetProductsInventory(fullpath);
                        if (Products.Count > 0) {
                            Log.Write($"Файл выгрузки содержит позиции для инвентаризации: {Products.Count}", Const.LOGGER_LEVEL_INFO);
                        }
                        var PriceCheck = SuperKitMobileHelper.GetProductsPriceCheck(fullpath);
                        if (PriceCheck.Count > 0) {
                            Log.Write($"Файл выгрузки содержит позиции контроля цен: {PriceCheck.Count}", Const.LOGGER_LEVEL_INFO);
                        }
                        var InvoiceList = SuperKitMobileHelper.GetIncomingInvoices(fullpath);
                        if (InvoiceList.Count > 0) {
                            Log.Write($"Файл выгрузки содержит приходные накладные: {InvoiceList.Count}", Const.LOGGER_LEVEL_INFO);
                        }

                        LoadFileLoadEvent(Products, PriceCheck, InvoiceList);

                        // Runs even when all three lists were empty, unlike LoadEvent. An
                        // exception while parsing skips it and leaves the file in place.
                        DeleteFile(fullpath);

                        Log.Write($"Обработка входящего файла завершена!", Const.LOGGER_LEVEL_INFO);
                    } else {
                        Log.Write($"Обработка входящего файла прекращена: истек таймаут ожидания!", Const.LOGGER_LEVEL_WARNING);
                    }
                } catch (Exception exc) {
                    // Parse and callback exceptions are logged by message only and are not
                    // rethrown.
                    Log.Write(exc.Message, Const.LOGGER_LEVEL_ERROR);
                }
            }
        }

        /// <summary>
        /// Probes whether the file can be opened, retrying after timeOut ms on any failure. With
        /// the defaults that is 27 attempts, about 27 seconds, before returning false. Returns true
        /// on the first successful open, and false at once when cancel is set.
        /// </summary>
        private bool WaitForFile(string fullPath, int numOfTries = 27, int timeOut = 1000) {
            var tries = 0;
            do {
                try {
                    if (cancel)
                        throw new OperationCanceledException();
                    // The reader is opened and closed only as a probe. The parser reads the file
                    // afterwards.
                    using (StreamReader stream = new StreamReader(fullPath))
                        return true;
                } catch (OperationCanceledException) {
                    return false;
                } catch {
                    Thread.Sleep(timeOut);
                }
            } while (++tries != numOfTries);
            Log.Write($"Не удалось дождаться освобождения файла другим процессом. {fullPath}", Const.LOGGER_LEVEL_WARNING);
            return false;
        }

        /// <summary>
        /// Unlike the combined handler, reads the file immediately without WaitForFile. A file
        /// still being written can therefore fail to parse, which is only logged.
        /// </summary>
        private void OnInvoiceFileChange(object sender, FileSystemEventArgs e) {
            lock (_invoiceLock) {
                Log.Write($"Обнаружен файл выгрузки накладных из СуперМаг: {e.FullPath}", Const.LOGGER_LEVEL_INFO);

                try {
                    var invoices = SuperKitMobileHelper.GetIncomingInvoices(e.FullPath);

                    LoadEvent(e.FullPath, _onInvoiceIncomingLoad, invoices);
                } catch (Exception exc) {
                    Log.Write(exc.Message, Const.LOGGER_LEVEL_ERROR);
                }
            }
        }

        /// <summary>
        /// Same flow as the invoice handler, for inventory lines (price empty or zero).
        /// </summary>
        private void OnInventoryFileChange(object sender, FileSystemEventArgs e) {
            lock (_inventLock) {
                Log.Write($"Обнаружен файл выгрузки инвентаризации из СуперМаг: {e.FullPath}", Const.LOGGER_LEVEL_INFO);

                try {
                    var products = SuperKitMobileHelper.GetProductsInventory(e.FullPath);

                    LoadEvent(e.FullPath, _onInventoryLoad, products);
                } catch (Exception exc) {
                    Log.Write(exc.Message, Const.LOGGER_LEVEL_ERROR);
                }
            }
        }

        /// <summary>
        /// Same flow, for price-check lines (price above zero).
        /// </summary>
        private void OnPriceCheckFileChange(object sender, FileSystemEventArgs e) {
            lock (_priceCheckLock) {
                Log.Write($"Обнаружен файл выгрузки контроля цен из СуперМаг: {e.FullPath}", Const.LOGGER_LEVEL_INFO);

                try {
                    var products = SuperKitMobileHelper.GetProductsPriceCheck(e.FullPath);

                    LoadEvent(e.FullPath, _onPriceCheckLoad, products);
                } catch (Exception exc) {
                    Log.Write(exc.Message, Const.LOGGER_LEVEL_ERROR);
                }
            }
        }

        /// <summary>
        /// If the file already exists, the handler runs synchronously on the caller's thread with a
        /// null sender. A file left from before startup is thus handled before watching starts.
        /// </summary>
        private void WatchStart(string path, string fileName, FileSystemEventHandler onChangeEvent) {
            if (File.Exists(Path.Combine(path, fileName))) {
                onChangeEvent?.Invoke(null, new FileSystemEventArgs(WatcherChangeTypes.Created, path, fileName));
            }
            // Stops events from the watcher of any earlier Start call.
            fsWatcher?.Dispose();
            // The filter is the exact file name, and subdirectories are not watched by default, so
            // only that name directly in path triggers.
            fsWatcher = new FileSystemWatcher(path) {
                Filter = fileName,
                EnableRaisingEvents = true
            };
            // Only Created is subscribed, so overwriting a file that is still present raises
            // nothing here. The handlers delete the file so the next one counts as created.
            fsWatcher.Created += onChangeEvent;
        }

        /// <summary>
        /// Each non-empty list goes to its callback in the order inventory, price check, invoices.
        /// A null callback drops its list silently. The warning is logged only when all three are
        /// empty.
        /// </summary>
        private void LoadFileLoadEvent(List<SmProduct> Inventory, List<SmProduct> PriceCheck, List<SmInvoiceIncoming> InvoiceList) {
            if (Inventory.Count > 0 || PriceCheck.Count > 0 || InvoiceList.Count > 0) {
                if (Inventory.Count > 0) {
                    _onInventoryLoad?.Invoke(Inventory);
                }
                if (PriceCheck.Count > 0) {
                    _onPriceCheckLoad?.Invoke(PriceCheck);
                }
                if (InvoiceList.Count > 0) {
                    _onInvoiceIncomingLoad?.Invoke(InvoiceList);
                }
            } else {
                Log.Write("В загруженном файле нет данных!", Const.LOGGER_LEVEL_WARNING);
            }
        }

        /// <summary>
        /// Deletes the file after passing on a non-empty list, even if the callback is null. An
        /// empty result leaves the file on disk with just a warning.
        /// </summary>
        private void LoadEvent<T>(string path, OnFileLoadEvent<T> onLoadEvent, List<T> entities) where T : new() {
            if (entities.Count > 0) {
                onLoadEvent?.Invoke(entities);

                DeleteFile(path);
            } else {
                Log.Write("В загруженном файле нет данных!", Const.LOGGER_LEVEL_WARNING);
            }
        }

        /// <summary>
        /// A failed delete is logged as a warning and does not stop the caller.
        /// </summary>
        private void DeleteFile(string path) {
            try {
                File.Delete(path);
            } catch (Exception e) {
                Log.Write($"Ошибка удаления файла: {e.Message}", Const.LOGGER_LEVEL_WARNING);
            }
        }
    }
}
