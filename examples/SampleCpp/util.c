/* C part of the sample C++ project; the C++ step compiles it with g++ too, so it keeps C linkage. */
#ifdef __cplusplus
extern "C"
#endif
unsigned int twice(unsigned int value)
{
    return value * 2;
}
