/* Linker script template for a Cortex-M program; GccGenH fills the $$$...$$$ places. */
ENTRY(Reset_Handler)

MEMORY
{
$$$FLASH$$$$$$RAM$$$}

_estack = ORIGIN(RAM1) + LENGTH(RAM1);
_ram_size = $$$SIZE$$$;

SECTIONS
{
$$$TEXT$$$
  .data : AT (_sidata)
  {
    . = ALIGN(4);
    _sdata = .;
    *(.data*)
$$$RAM_TEXT1$$$
    . = ALIGN(4);
    _edata = .;
  } > RAM1

  .ram2 :
  {
$$$RAM_TEXT2$$$
  } > RAM2 AT > FLASH1

  .ram3 :
  {
$$$RAM_TEXT3$$$
  } > RAM3 AT > FLASH1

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
