/*
 * Stand-in for kernel32.dll's AttachConsole, which Mono lacks: Mono resolves kernel32 imports in
 * its own process, so stubs/env preloads this library. There is no other console to attach to
 * here; the answer is "not attached", and output stays on the console the program already has.
 */
int AttachConsole(int pid) { (void)pid; return 0; }
