/*
 * Decides true when the character's CharacterCreateElements ability reports its elements
 * destroyed. On that same call it invokes RestartElementDestroyed before returning true.
 */
using MoreMountains.Tools;
using MoreMountains.TopDownEngine;
using UnityEngine;

public class AIDecisionElementDestroyed : AIDecision
{
    protected Character _character;
    protected CharacterCreateElements _characterCreateElements;
    public override bool Decide()
    {
        return ElementsDestroyed();
    }

    public override void Initialization() 
    {
        base.Initialization();
        GetReferences();
        
    }
    
    protected virtual void GetReferences(){
		// The lookup runs once, because _character is cached after the first call.
		if (_character == null)
		{
			_character = this.gameObject.GetComponent<Character>();
			_characterCreateElements = _character.FindAbility<CharacterCreateElements>();
		}
	}

    protected virtual bool ElementsDestroyed()
    {
        bool elementsDestroyed = false;
        
        if (_characterCreateElements.ElementsDestroyed())
        {
            elementsDestroyed = true;
            // The restart happens only on a positive check, inside Decide itself.
            _characterCreateElements.RestartElementDestroyed();
        }

        return elementsDestroyed;
    }
}
