/*
 * Generic delegate shapes whose trailing parameters are passed by ref, letting callbacks update
 * the caller's variables directly.
 */
using Telvovio.General;

internal delegate void ThreeArgRefAction<T1, T2, T3>(T1 arg1, T2 arg2, ref T3 arg3);
internal delegate void FourArgRefAction<T1, T2, T3, T4>(T1 arg1, T2 arg2, ref T3 arg3, ref T4 arg4);
internal delegate TResult SixArgRefFunc<T1, T2, T3, T4, T5, T6, TResult>(T1 arg1, T2 arg2, ref T3 arg3, ref T4 arg4, ref T5 arg5, ref T6 arg6);
