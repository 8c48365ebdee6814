/*
 * Data items of the link file editor. Memory areas, sections and allocations raise PropertyChanged
 * through the shared Set helper, and LDFile gathers arrays of them together with the entry, ramend
 * and heapend values. The items are Serializable with the event's backing field excluded, so
 * serializing them does not try to store the handlers attached by views.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LdFile
{
    /// <summary>
    /// 链接文件编辑器的数据项的基类：属性变化时通知视图；事件不参与序列化。
    /// </summary>
    [Serializable]
    public abstract class NotifyItem : INotifyPropertyChanged
    {
        /// <summary>
        /// The field: target puts NonSerialized on the event's generated delegate field. Without
        /// it, serialization would also walk the subscribers, which fails for any subscriber that
        /// is not serializable.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name. For example, setting flashSize
        /// from 0 to 4096 raises PropertyChanged with "flashSize".
        /// </summary>
        protected void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // EqualityComparer<T>.Default compares strings by value, so assigning an equal value
            // raises no event.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            // The null check covers items with no handler, including deserialized ones, whose
            // excluded event field comes back null.
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }

    [Serializable]
    public class FlashMemory : NotifyItem
    {
        private string _flashName;
        private string _flashAddr;
        /// <summary>
        /// The size is an int while the address stays a string, as in the RamMemory pair.
        /// </summary>
        private int _flashSize;
        public string flashName { get { return _flashName; } set { Set(ref _flashName, value); } }
        public string flashAddr { get { return _flashAddr; } set { Set(ref _flashAddr, value); } }
        public int flashSize { get { return _flashSize; } set { Set(ref _flashSize, value); } }
    }

    [Serializable]
    public class RamMemory : NotifyItem
    {
        private string _ramName;
        private string _ramAddr;
        private int _ramSize;
        public string ramName { get { return _ramName; } set { Set(ref _ramName, value); } }
        public string ramAddr { get { return _ramAddr; } set { Set(ref _ramAddr, value); } }
        public int ramSize { get { return _ramSize; } set { Set(ref _ramSize, value); } }
    }

    /// <summary>
    /// 一个输出段及其所在的存储区。
    /// </summary>
    [Serializable]
    public class Section : NotifyItem
    {
        private string _name;
        private string _memory;
        public string Name { get { return _name; } set { Set(ref _name, value); } }
        public string Memory { get { return _memory; } set { Set(ref _memory, value); } }
    }

    /// <summary>
    /// 把一个文件（或其中的函数、变量）分配到一个运行区；Contents 按文件名列出可选的变量、函数和文件。
    /// </summary>
    [Serializable]
    public class MemoryAllocation : NotifyItem
    {
        private string _allocationType;
        private string _runtimeClass;
        private string _fileName;
        /// <summary>
        /// These auto-properties raise no change events; only AllocationType, RuntimeClass and
        /// FileName go through Set.
        /// </summary>
        public List<string> Files { get; set; }
        /// <summary>
        /// Keyed first by file name.
        /// </summary>
        public Dictionary<string, Dictionary<string, List<string>>> Contents { get; set; }
        public ObservableCollection<string> AllocationTypeObservable { get; set; }
        /// <summary>
        /// The only collection initialised here; Files, Contents and AllocationTypeObservable stay
        /// null until they are assigned.
        /// </summary>
        public List<string> ContentOptions { get; set; } = new List<string>();
        public string AllocationType { get { return _allocationType; } set { Set(ref _allocationType, value); } }
        public string RuntimeClass { get { return _runtimeClass; } set { Set(ref _runtimeClass, value); } }
        public string FileName { get { return _fileName; } set { Set(ref _fileName, value); } }
    }

    /// <summary>
    /// 交给 ESLDServer 的链接文件描述。
    /// </summary>
    public class LDFile
    {
        /// <summary>
        /// A plain holder, neither NotifyItem nor Serializable; its arrays raise no events.
        /// </summary>
        public string Name { get; set; }
        public string Type { get; set; }
        public FlashMemory[] FlashMemories { get; set; }
        public RamMemory[] RamMemories { get; set; }
        public Section[] Sections { get; set; }
        public MemoryAllocation[] MemoryAllocations { get; set; }
        public string FilePath { get; set; }
        public string FileFormat { get; set; }
        public string Describe { get; set; }
        public string Entry { get; set; }
        public string Ramend { get; set; }
        public string Heapend { get; set; }
    }
}
