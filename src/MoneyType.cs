/*
 * Two currencies, Common and Orc; Common is value 0 and the default.
 */
using UnityEngine;

public enum MoneyType{
	Common,
	Orc
}
