using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using HidSharp;

namespace GalneNo
{
    /// <summary>
    /// Универсальный сервис для работы со сканерами штрихкодов через HID интерфейс
    /// Совместим с устройствами Newland NLS-HR32 и другими HID сканерами
    /// </summary>
    public class HIDBarcodeService : IDisposable
    {
        /// <summary>
        /// Chosen once, in the constructor. StartListening opens this device and never searches
        /// again, so a scanner plugged in later needs a new instance.
        /// </summary>
        private HidDevice _selectedDevice;
        private HidStream _currentStream;
        private bool _isListening;
        private readonly object _lockObject = new object();
        
        public event EventHandler<BarcodeData> BarcodeScanned;
        public event EventHandler<string> StatusChanged;
        
        // Буфер для накопления символов штрихкода
        private StringBuilder _barcodeBuffer = new StringBuilder();
        private DateTime _lastKeyTime = DateTime.MinValue;

        public HIDBarcodeService()
        {
            // Discovery runs inside the constructor, before any caller can subscribe to
            // StatusChanged, so its status messages go to no one.
            DiscoverBarcodeDevices();
        }

        private void DiscoverBarcodeDevices()
        {
            try
            {
                var allDevices = DeviceList.Local.GetHidDevices().ToArray();
                
                // Список известных VID/PID для сканеров штрихкодов
                var knownScannerDevices = new (int VID, int PID)[]
                {
                    (0x1EAB, 0x1001),
                    (0x1EAB, 0x1002),
                    (0x0C2E, 0x0B60),
                    (0x1EAB, 0x0022)
                };

                // Known IDs are tried first. The first one that also opens is kept, in enumeration
                // order.
                foreach (var device in allDevices)
                {
                    // Проверяем, является ли это известным сканером
                    if (knownScannerDevices.Any(x => x.VID == device.VendorID && x.PID == device.ProductID))
                    {
                        OnStatusChanged($"Найден сканер Newland: {device.GetProductName()} (VID: {device.VendorID:X4}, PID: {device.ProductID:X4})");
                        
                        // This open only tests access. The stream is closed at once so
                        // StartListening can open the device again.
                        if (device.TryOpen(out var stream))
                        {
                            stream?.Close();
                            stream?.Dispose();
                            _selectedDevice = device;
                            OnStatusChanged($"Выбрано устройство: {device.GetProductName()}");
                            break;
                        }
                    }
                }

                // Если не нашли специфичные устройства, пробуем найти любое HID-клавиатурное устройство
                if (_selectedDevice == null)
                {
                    OnStatusChanged("Сканер Newland не найден. Пробуем найти другие HID-клавиатурные устройства...");
                    
                    // Fallback: the first device with input reports that can be opened is taken,
                    // even if it is not a scanner.
                    foreach (var device in allDevices)
                    {
                        // Ищем устройства, которые поддерживают Input отчеты
                        if (device.GetMaxInputReportLength() > 0)
                        {
                            try
                            {
                                if (device.TryOpen(out var stream))
                                {
                                    stream?.Close();
                                    stream?.Dispose();
                                    
                                    _selectedDevice = device;
                                    OnStatusChanged($"Выбрано HID устройство: {device.GetProductName()} (VID: {device.VendorID:X4}, PID: {device.ProductID:X4})");
                                    break;
                                }
                            }
                            catch
                            {
                                // Пропускаем устройства, к которым не удается подключиться
                                continue;
                            }
                        }
                    }
                }

                if (_selectedDevice == null)
                {
                    OnStatusChanged("Подходящие HID устройства не найдены");
                }
            }
            catch (Exception ex)
            {
                OnStatusChanged($"Ошибка поиска устройств: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true at once when already listening. Returns false when discovery found nothing.
        /// </summary>
        public bool StartListening()
        {
            if (_isListening) return true;
            
            if (_selectedDevice == null)
            {
                OnStatusChanged("Нет доступных устройств для подключения");
                return false;
            }

            lock (_lockObject)
            {
                try
                {
                    if (_selectedDevice.TryOpen(out _currentStream))
                    {
                        // Set before the reader starts, because its loop runs only while this is
                        // true.
                        _isListening = true;
                        _barcodeBuffer.Clear();
                        StartBackgroundListening();
                        OnStatusChanged($"Подключен к сканеру: {_selectedDevice.GetProductName()}");
                        return true;
                    }
                    else
                    {
                        OnStatusChanged($"Не удалось открыть устройство: {_selectedDevice.GetProductName()}");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    OnStatusChanged($"Ошибка подключения: {ex.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Clearing the flag and closing the stream both end the reader loop. A read blocked at
        /// that moment fails and, since the flag is false, the loop does not reconnect.
        /// </summary>
        public void StopListening()
        {
            lock (_lockObject)
            {
                _isListening = false;
                _currentStream?.Close();
                _currentStream?.Dispose();
                _currentStream = null;
                _barcodeBuffer.Clear();
                OnStatusChanged("Прослушивание остановлено");
            }
        }

        /// <summary>
        /// Fire and forget. StartListening does not wait for the loop, and the loop runs on a
        /// thread-pool thread.
        /// </summary>
        private async void StartBackgroundListening()
        {
            await Task.Run(async () =>
            {
                // Используем длину отчета из устройства, но минимум 8 байт
                int reportLength = Math.Max(8, _selectedDevice.GetMaxInputReportLength());
                var buffer = new byte[reportLength];
                
                OnStatusChanged($"Начато прослушивание с длиной отчета: {reportLength} байт");

                while (_isListening && _currentStream != null && _currentStream.CanRead)
                {
                    try
                    {
                        int bytesRead = _currentStream.Read(buffer, 0, buffer.Length);
                        if (bytesRead > 0)
                        {
                            ProcessHIDData(buffer, bytesRead);
                        }
                        else
                        {
                            // Небольшая пауза если нет данных
                            await Task.Delay(10);
                        }
                    }
                    catch (TimeoutException)
                    {
                        // Таймаут - это нормально, продолжаем прослушивание
                        await Task.Delay(10);
                    }
                    catch (ObjectDisposedException)
                    {
                        // Поток был закрыт, выходим из цикла
                        break;
                    }
                    catch (Exception ex)
                    {
                        OnStatusChanged($"Ошибка чтения: {ex.Message}");
                        // With the pause in Reconnect, the device is reopened about two seconds
                        // after the error.
                        await Task.Delay(1000);
                        
                        // Пытаемся переподключиться только если все еще должны слушать
                        if (_isListening)
                        {
                            Reconnect();
                        }
                        // Переподключение запускает свой цикл прослушивания, этот цикл завершается
                        break;
                    }
                }
            });
        }

        /// <summary>
        /// StopListening must come first. It clears _isListening, which would otherwise make
        /// StartListening return at once without opening anything.
        /// </summary>
        private void Reconnect()
        {
            try
            {
                StopListening();
                System.Threading.Thread.Sleep(1000);
                StartListening();
            }
            catch (Exception ex)
            {
                OnStatusChanged($"Ошибка переподключения: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs on the reader thread, so BarcodeScanned and StatusChanged handlers are called
        /// there, not on the UI thread.
        /// </summary>
        private void ProcessHIDData(byte[] data, int length)
        {
            try
            {
                // Таймаут для сброса буфера если штрихкод считан не полностью; проверяется до новых
                // клавиш, которые обновляют время последней клавиши
                if (_barcodeBuffer.Length > 0 && (DateTime.Now - _lastKeyTime).TotalSeconds > 1.0)
                {
                    // Example: a key at 0 s and the next at 1.2 s. The first is dropped and the
                    // second starts a new code.
                    _barcodeBuffer.Clear();
                }

                // Стандартный формат HID-клавиатурного отчета:
                // Байт 0: Модификаторы (Ctrl, Shift, Alt, etc.)
                // Байт 1: Резерв (обычно 0)
                // Байты 2-7: Коды клавиш (до 6 одновременных клавиш)

                if (length >= 3)
                {
                    // Обрабатываем только байты с кодами клавиш (начиная с байта 2)
                    for (int i = 2; i < length && i < data.Length; i++)
                    {
                        byte keyCode = data[i];
                        
                        // 0x00 означает отсутствие клавиши, пропускаем
                        if (keyCode == 0x00)
                            continue;

                        // 0x28 - код клавиши Enter (конец штрихкода)
                        if (keyCode == 0x28)
                        {
                            // An Enter with an empty buffer raises nothing, so a stray or repeated
                            // Enter is ignored.
                            if (_barcodeBuffer.Length > 0)
                            {
                                string barcode = _barcodeBuffer.ToString();
                                // Cleared before the event is raised, so characters read after
                                // this Enter start a new code.
                                _barcodeBuffer.Clear();
                                
                                // DeviceInfo falls back to a fixed name only if no device is set.
                                var barcodeData = new BarcodeData
                                {
                                    Barcode = barcode,
                                    DeviceInfo = _selectedDevice?.GetProductName() ?? "Newland NLS-HR32"
                                };
                                
                                OnStatusChanged($"Считан штрихкод: {barcode}");
                                // An exception from a handler is caught below and reported as a
                                // processing error, and the rest of this report is skipped.
                                BarcodeScanned?.Invoke(this, barcodeData);
                            }
                        }
                        else
                        {
                            // Конвертируем код клавиши в символ
                            // Левый (0x02) или правый (0x20) Shift в байте модификаторов
                            char keyChar = ConvertHIDKeyCodeToChar(keyCode, (data[0] & 0x22) != 0);
                            // Codes with no mapping return '\0'. They are dropped and do not
                            // refresh _lastKeyTime, so they do not hold off the one-second reset.
                            if (keyChar != '\0')
                            {
                                _barcodeBuffer.Append(keyChar);
                                _lastKeyTime = DateTime.Now;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OnStatusChanged($"Ошибка обработки данных: {ex.Message}");
            }
        }

        /// <summary>
        /// Example: 0x04 gives 'a', and with Shift 'A'. Codes not in the shifted table, such as
        /// space and the keypad, map the same either way.
        /// </summary>
        private char ConvertHIDKeyCodeToChar(byte keyCode, bool shift)
        {
            // С Shift: заглавные буквы и верхние символы клавиш; прочие клавиши как без Shift
            char shifted = !shift ? '\0' : keyCode switch
            {
                // Цифры
                0x1E => '!', 0x1F => '@', 0x20 => '#', 0x21 => '$', 0x22 => '%',
                0x23 => '^', 0x24 => '&', 0x25 => '*', 0x26 => '(', 0x27 => ')',

                // Буквы
                0x04 => 'A', 0x05 => 'B', 0x06 => 'C', 0x07 => 'D', 0x08 => 'E',
                0x09 => 'F', 0x0A => 'G', 0x0B => 'H', 0x0C => 'I', 0x0D => 'J',
                0x0E => 'K', 0x0F => 'L', 0x10 => 'M', 0x11 => 'N', 0x12 => 'O',
                0x13 => 'P', 0x14 => 'Q', 0x15 => 'R', 0x16 => 'S', 0x17 => 'T',
                0x18 => 'U', 0x19 => 'V', 0x1A => 'W', 0x1B => 'X', 0x1C => 'Y',
                0x1D => 'Z',

                // Специальные символы
                0x2D => '_', // Minus
                0x2E => '+', // Equal
                0x2F => '{', // Left bracket
                0x30 => '}', // Right bracket
                0x31 => '|', // Backslash
                0x33 => ':', // Semicolon
                0x34 => '"', // Quote
                0x35 => '~', // Grave accent
                0x36 => '<', // Comma
                0x37 => '>', // Period
                0x38 => '?', // Forward slash

                _ => '\0'
            };
            // '\0' here means "no shifted form", so the plain table decides.
            if (shifted != '\0')
                return shifted;

            // Конвертация HID кодов клавиш в символы
            return keyCode switch
            {
                // Цифры
                0x1E => '1', 0x1F => '2', 0x20 => '3', 0x21 => '4', 0x22 => '5',
                0x23 => '6', 0x24 => '7', 0x25 => '8', 0x26 => '9', 0x27 => '0',
                
                // Буквы (обычно штрихкоды состоят из цифр, но может быть и особый формат)
                0x04 => 'a', 0x05 => 'b', 0x06 => 'c', 0x07 => 'd', 0x08 => 'e',
                0x09 => 'f', 0x0A => 'g', 0x0B => 'h', 0x0C => 'i', 0x0D => 'j',
                0x0E => 'k', 0x0F => 'l', 0x10 => 'm', 0x11 => 'n', 0x12 => 'o',
                0x13 => 'p', 0x14 => 'q', 0x15 => 'r', 0x16 => 's', 0x17 => 't',
                0x18 => 'u', 0x19 => 'v', 0x1A => 'w', 0x1B => 'x', 0x1C => 'y',
                0x1D => 'z',
                
                // Специальные символы
                0x2C => ' ', // Space
                0x2D => '-', // Minus
                0x2E => '=', // Equal
                0x2F => '[', // Left bracket
                0x30 => ']', // Right bracket
                0x31 => '\\', // Backslash
                0x33 => ';', // Semicolon
                0x34 => '\'', // Quote
                0x35 => '`', // Grave accent
                0x36 => ',', // Comma
                0x37 => '.', // Period
                0x38 => '/', // Forward slash
                
                // Цифровая клавиатура
                0x59 => '1', 0x5A => '2', 0x5B => '3', 0x5C => '4', 0x5D => '5',
                0x5E => '6', 0x5F => '7', 0x60 => '8', 0x61 => '9', 0x62 => '0',
                0x63 => '.', // Keypad decimal
                
                // Специальные клавиши для цифровой клавиатуры
                0x54 => '/', // Keypad divide
                0x55 => '*', // Keypad multiply
                0x56 => '-', // Keypad subtract
                0x57 => '+', // Keypad add
                
                _ => '\0' // Неизвестный символ
            };
        }

        /// <summary>
        /// Raised on the caller's thread: the constructor, the StartListening caller, or the reader
        /// thread.
        /// </summary>
        private void OnStatusChanged(string status)
        {
            StatusChanged?.Invoke(this, status);
        }

        /// <summary>
        /// Stops the reader and releases the stream. A second call only repeats the stop status
        /// message.
        /// </summary>
        public void Dispose()
        {
            StopListening();
            _currentStream?.Dispose();
        }
    }

    /// <summary>One code read by the barcode scanner and the device that read it.</summary>
    public class BarcodeData : EventArgs
    {
        public string Barcode { get; set; }
        public string DeviceInfo { get; set; }
    }
}
