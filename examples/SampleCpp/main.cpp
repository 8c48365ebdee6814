// A small C++ program for the sample project: a virtual call through a base class.
extern "C" unsigned int twice(unsigned int value);

class Shape
{
public:
    virtual unsigned int Area() const = 0;
};

class Square : public Shape
{
public:
    explicit Square(unsigned int side) : side(side) {}
    unsigned int Area() const override { return side * side; }

private:
    unsigned int side;
};

volatile unsigned int result;

static unsigned int Measure(const Shape& shape)
{
    return shape.Area();
}

int main()
{
    Square square(3);
    for (;;)
    {
        result = twice(Measure(square));
    }
    return 0;
}
