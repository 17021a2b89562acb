// Stand-in for the phone: runs the app and reads the device commands (see README) from standard input.
using PhoneStandIn;

var phone = Phone.Start(Console.Out);
string? line;
while ((line = Console.ReadLine()) != null && phone.Run(line))
{
}
