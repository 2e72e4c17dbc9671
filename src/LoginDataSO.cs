/*
 * ScriptableObject asset holding the logged-in user's email; RestartData sets it back to null.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "LoginData", menuName = "ScriptableObjects/SaveSystem/LoginData")]
public class LoginDataSO : ScriptableObject
{
    public string userEmail;
    
    public void RestartData()
    {
        userEmail = null;
    }
}
