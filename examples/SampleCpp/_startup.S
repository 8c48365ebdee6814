/* Startup code of the sample project: vector table, copy of .data, clearing of .bss, call of main. */
    .syntax unified
    .thumb

    .section .vectors, "a"
    .word _estack
    .word Reset_Handler

    .text
    .thumb_func
    .global Reset_Handler
Reset_Handler:
    ldr r0, =_sidata
    ldr r1, =_sdata
    ldr r2, =_edata
copy:
    cmp r1, r2
    bhs copied
    ldr r3, [r0]
    str r3, [r1]
    adds r0, r0, #4
    adds r1, r1, #4
    b copy
copied:
    ldr r1, =_sbss
    ldr r2, =_ebss
    movs r3, #0
clear:
    cmp r1, r2
    bhs cleared
    str r3, [r1]
    adds r1, r1, #4
    b clear
cleared:
    bl main
hang:
    b hang
