/// <summary>
/// Contract for elements that receive a TimeOfDay value through TimeofDaySwitch.
/// </summary>
public interface ITimeOfDayEventElement
{
    void TimeofDaySwitch(TimeOfDay timeofDay);
}
