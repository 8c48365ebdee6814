/* Linker script template for a Cortex-M C++ program; CppGenH fills the memory regions. */
ENTRY(Reset_Handler)

MEMORY
{
$$$FLASH$$$$$$RAM$$$}

_estack = ORIGIN(RAM1) + LENGTH(RAM1);

SECTIONS
{
  .text :
  {
    KEEP(*(.vectors))
    *(.text*)
    KEEP(*(.init))
    KEEP(*(.fini))
    *(.rodata*)
    . = ALIGN(4);
  } > FLASH1

  .ARM.extab : { *(.ARM.extab* .gnu.linkonce.armextab.*) } > FLASH1
  .ARM.exidx : { *(.ARM.exidx* .gnu.linkonce.armexidx.*) } > FLASH1

  .init_array :
  {
    . = ALIGN(4);
    __init_array_start = .;
    KEEP(*(SORT(.init_array.*)))
    KEEP(*(.init_array))
    __init_array_end = .;
  } > FLASH1

  . = ALIGN(4);
  _sidata = .;

  .data : AT (_sidata)
  {
    . = ALIGN(4);
    _sdata = .;
    *(.data*)
    . = ALIGN(4);
    _edata = .;
  } > RAM1

  .bss (NOLOAD) :
  {
    . = ALIGN(4);
    _sbss = .;
    *(.bss*)
    *(COMMON)
    . = ALIGN(4);
    _ebss = .;
  } > RAM1
}
