namespace telrevia {

	/// <summary>
	/// Numéros d'erreur de CHostPage (_SetLastError)
	/// </summary>
	public enum nNUMERR {
		PROPNONTROUVE = 1,
		CHAMPNONTROUVE,
		METHODEEXECPTION,
		METHODENONTROUVE
	}
}
