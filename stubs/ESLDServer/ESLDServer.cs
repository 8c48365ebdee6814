// Stand-in for ESLDServer.exe, the IDE's separate program that writes Default.ld from the LD editor's layout,
// which can't be had here. Usage: ESLDServer.exe LAYOUT_JSON OUTPUT_LD. It writes a linker script for a
// Cortex-M program: MEMORY from the flash and RAM entries that have a size, the vectors, code and data in the
// first of each, and every section in its memory (a RAM section is loaded from the first flash). An allocation places
// its file's code, or the named functions or variables, into the section named by its RuntimeClass.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

public class ESLDServer
{
    public static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("Usage: ESLDServer.exe LAYOUT_JSON OUTPUT_LD");
            return 2;
        }
        JObject layout = JObject.Parse(args[0]);
        var flashes = layout["FlashMemories"].Where(m => (long)m["flashSize"] > 0)
            .Select(m => new { Name = (string)m["flashName"], Addr = (string)m["flashAddr"], Size = (long)m["flashSize"] }).ToList();
        var rams = layout["RamMemories"].Where(m => (long)m["ramSize"] > 0)
            .Select(m => new { Name = (string)m["ramName"], Addr = (string)m["ramAddr"], Size = (long)m["ramSize"] }).ToList();
        if (flashes.Count == 0 || rams.Count == 0)
        {
            Console.Error.WriteLine("error: the layout needs a flash and a RAM memory with a size");
            return 1;
        }
        string flash = flashes[0].Name, ram = rams[0].Name;

        StringBuilder ld = new StringBuilder();
        ld.AppendLine("/* Written by ESLDServer from the LD editor's layout. */");
        ld.AppendLine("ENTRY(Reset_Handler)");
        ld.AppendLine("MEMORY");
        ld.AppendLine("{");
        foreach (var m in flashes) ld.AppendLine(string.Format("  {0} (rx) : ORIGIN = {1}, LENGTH = 0x{2:x}", m.Name, m.Addr, m.Size));
        foreach (var m in rams) ld.AppendLine(string.Format("  {0} (wx) : ORIGIN = {1}, LENGTH = 0x{2:x}", m.Name, m.Addr, m.Size));
        ld.AppendLine("}");
        ld.AppendLine(string.Format("_estack = ORIGIN({0}) + LENGTH({0});", ram));
        ld.AppendLine("SECTIONS");
        ld.AppendLine("{");
        // The vectors come first in the flash; the sections come before .text and .data so that what is
        // allocated to them is not taken by those.
        ld.AppendLine("  .vectors : { KEEP(*(.vectors)) } > " + flash);
        foreach (JToken section in layout["Sections"])
        {
            string name = (string)section["Name"], memory = (string)section["Memory"];
            bool inFlash = flashes.Any(m => m.Name == memory);
            if (!inFlash && !rams.Any(m => m.Name == memory)) continue;
            StringBuilder content = new StringBuilder("*(." + name + " ." + name + ".*)");
            foreach (JToken allocation in (layout["MemoryAllocations"] ?? new JArray()).Where(a => (string)a["RuntimeClass"] == name))
            {
                string file = Path.GetFileNameWithoutExtension((string)allocation["FileName"]);
                string type = (string)allocation["AllocationType"];
                string[] names = (allocation["ContentOptions"] ?? new JArray()).Select(o => (string)o).ToArray();
                if (type == "函数") content.Append(string.Concat(names.Select(n => " *(.text." + n + ")")));
                else if (type == "变量") content.Append(string.Concat(names.Select(n => " *(.data." + n + " .bss." + n + ")")));
                else content.Append(" *" + file + ".o(.text* .rodata*)");
            }
            ld.AppendLine(string.Format("  .{0} : {{ {1} }} > {2}{3}", name, content, memory, inFlash ? "" : " AT > " + flash));
        }
        ld.AppendLine("  .text : { *(.text*) *(.rodata*) . = ALIGN(4); } > " + flash);
        ld.AppendLine("  _sidata = LOADADDR(.data);");
        ld.AppendLine("  .data : { . = ALIGN(4); _sdata = .; *(.data*) . = ALIGN(4); _edata = .; } > " + ram + " AT > " + flash);
        ld.AppendLine("  .bss (NOLOAD) : { . = ALIGN(4); _sbss = .; *(.bss*) *(COMMON) . = ALIGN(4); _ebss = .; } > " + ram);
        ld.AppendLine("}");
        File.WriteAllText(args[1], ld.ToString());
        Console.WriteLine("ESLDServer: wrote " + args[1]);
        return 0;
    }
}
