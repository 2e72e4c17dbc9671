/*
 * On entering its state, pushes a configured element, parent, quantity and creation time into the
 * Character's CharacterCreateElements ability, which the RequireComponent attribute keeps on this
 * GameObject. References are cached once during Initialization, so they must resolve before the
 * state is first entered.
 */
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;

[RequireComponent(typeof(CharacterCreateElements))]
public class AIActionSelectElementToCreate : AIAction
{
	[Header("Element")]
	[SerializeField] protected Transform elementToSpawn;
	[SerializeField] protected Transform elementParent;
	[SerializeField] protected float timeCreating;
	/// <summary>
	/// Passed to SetMaxCreationElement as the maximum number of elements to create.
	/// </summary>
	[SerializeField] protected int elementQuantity;

	protected Character _character;
	protected CharacterCreateElements _characterCreateElements;

	public override void PerformAction()
	{

	}

	public override void Initialization()
	{
		base.Initialization();

		GetReferences();
	}

	public override void OnEnterState()
	{
		base.OnEnterState();

		AssignElementToSpawn();
	}

	protected virtual void GetReferences()
    {
        if (_character == null)
		{
			_character = GetComponent<Character>();
			_characterCreateElements = _character.FindAbility<CharacterCreateElements>();
		}
    }

	protected virtual void AssignElementToSpawn()
	{
		_characterCreateElements.SetElementToSpawn(elementToSpawn);
		_characterCreateElements.SetElementParent(elementParent);
		_characterCreateElements.SetMaxCreationElement(elementQuantity);
		_characterCreateElements.SetTimeElementSpawn(timeCreating);
	}
}
