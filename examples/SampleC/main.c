/* A small program for the sample project: counts in a global variable. */
volatile unsigned int counter = 1;
unsigned int zeroed;

unsigned int step(unsigned int value)
{
    return value + 2;
}

int main(void)
{
    for (;;)
    {
        counter = step(counter);
        zeroed++;
    }
    return 0;
}
