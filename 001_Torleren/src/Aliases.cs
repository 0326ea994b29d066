// The native functions the evaluators and inputs call through other names are Module1's.
global using NativeFunctions = Module1;
global using Stats = Module1;
