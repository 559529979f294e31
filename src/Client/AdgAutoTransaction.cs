namespace CYRIVO.DataGate.Client {
using System;
using CYRIVO.DataGate.Common;

/// <summary>
/// Class that automatically manages transactions on the basis of your TransactionLevel settings.
/// </summary>
/// <remarks>
///<para>
/// <note type="Note">
/// This API is not meant to be called by any code but DataGate itself.
/// End users do not do <see cref="AdgAutoTransaction"/> programming.
/// </note>
/// </para>
/// <para>
/// When you select anything but <see cref="TransactionLevel.StmtOrAtn"/>, then you
/// the user must do your own transaction control. <see cref="AdgAutoTransaction"/>
/// implements <see cref="IAdgTransaction"/> so that means you must call Commit or
/// Rollback methods to either commit or rollback data changes your have made.
/// </para>
/// <para>
/// <see cref="TransactionLevel.CommitImmediate"/> does not put your DataGate job
/// in commit mode. It is only using the IBMI API call 
/// <A HREF="http://publibfp.boulder.ibm.com/epubs/html/rzahz/rzahzcmtimm.htm">Commit Immediate</A> MI Interface
/// API to check the changes. Since Microsoft ADO.NET does not have any 'check changes'
/// features, we set up our own API named AdgAutoTransaction that your transaction
/// based (AdgCommand) methods get called with. It is our API: it's responsibility is to figure out when
/// to call the MI Interface API CHKIMM.
/// </para>
/// </remarks>
/// <seealso cref="AdgConnection.BeginTransaction()"/>
/// <seealso cref="AdgConnection.BeginTransaction(TransactionLevel, string, string)"/>
/// <seealso cref="AdgTransaction"/>
/// <seealso cref="IAdgTransaction"/> 
/// <seealso cref="TransactionLevel"/>

internal class AdgAutoTransaction : IAdgTransaction, IDisposable {

	AdgTransaction transaction;
    String options; 
	/// <summary>Create an element transaction</summary>
	/// <param name="connection"><see cref="AdgConnection"/> object.</param>
	/// <param name="transactionLevel">Transaction level. You can pass in Invalid and it will
	/// default it to the <see cref="AdgConnection"/>'s TransactionLevel.
	/// </param>
	/// <param name="name">Name of Transaction. Use null to default to connection name.</param>
	/// <param name="Options">Options to be passed to various API's.</param>
	public AdgAutoTransaction(AdgConnection connection, TransactionLevel transactionLevel, String name, String Options) {
		transaction = new AdgTransaction(connection, transactionLevel, name, Options);
        options = Options; 
	}

	/// <summary><see cref="IAdgTransaction"/> Interface implementation. See <A HREF="CYRIVO.DataGate.Client___AdgTransaction_Connection.html">AdgTransaction.Connection</A></summary>
	public AdgConnection Connection { get { return transaction.Connection; } }

	/// <summary><see cref="IAdgTransaction"/> Interface implementation. See <A HREF="CYRIVO.DataGate.Client___AdgTransaction_TransactionLevel.html">AdgTransaction.TransactionLevel</A></summary>
	public TransactionLevel TransactionLevel { get { return transaction.TransactionLevel; } }

	/// <summary><see cref="IAdgTransaction"/> Interface implementation. See <A HREF="CYRIVO.DataGate.Client___AdgTransaction_Name.html">AdgTransaction.Name</A></summary>
	public String Name { get { return transaction.Name; } }

	void BeginNewTransaction() {
        AdgTransaction newTransaction = new AdgTransaction(transaction.Connection, transaction.TransactionLevel, transaction.Name, options);
		transaction.Dispose();
		transaction = (this is SyncAdgAutoTransaction) ? AdgTransaction.Synchronized(newTransaction) : newTransaction;
	}

	void BeginNewTransaction(String NewName) {
		AdgTransaction newTransaction = new AdgTransaction(transaction.Connection, transaction.TransactionLevel, NewName, options);
		transaction.Dispose();
		transaction = (this is SyncAdgAutoTransaction) ? AdgTransaction.Synchronized(newTransaction) : newTransaction;
	}

	/// <summary><see cref="IAdgTransaction"/> Interface implementation. See <A HREF="CYRIVO.DataGate.Client___AdgTransaction_Commit.html">AdgTransaction.Commit</A></summary>
	public void Commit() {
		transaction.Commit();

		if (!(transaction.Connection.SourceProvider is DataLink.DataLinkSource))
			BeginNewTransaction();
	}

	/// <summary><see cref="IAdgTransaction"/> Interface implementation. See <A HREF="CYRIVO.DataGate.Client___AdgTransaction_Commit.html">AdgTransaction.Commit</A></summary>
	public void Commit(String TransactionName) {
		transaction.Commit(TransactionName);

		if (!(transaction.Connection.SourceProvider is DataLink.DataLinkSource))
			BeginNewTransaction(TransactionName);
	}

	/// <summary><see cref="IDisposable"/> Interface implementation. See <A HREF="">IDisposable</A></summary>
	public void Dispose() {
		Dispose(true);
	}

	void Dispose(bool isDisposing) {
		if (isDisposing)
			transaction.Dispose();
	}
	/// <summary><see cref="IAdgTransaction"/> Interface implementation. See <A HREF="CYRIVO.DataGate.Client___AdgTransaction_Rollback.html">AdgTransaction.Rollback</A></summary>
	public void Rollback() {
		transaction.Rollback();

		if (!(transaction.Connection.SourceProvider is DataLink.DataLinkSource))
			BeginNewTransaction();
	}

	internal static AdgAutoTransaction Synchronized(AdgAutoTransaction transaction) {
		if (transaction == null)
			throw new dgException(dgErrorNumber.dgEINVARG);

		if (transaction is SyncAdgAutoTransaction)
			return transaction;

		return new SyncAdgAutoTransaction(transaction);
	}

	class SyncAdgAutoTransaction : AdgAutoTransaction, IAdgTransaction, IDisposable { 
		public SyncAdgAutoTransaction(AdgAutoTransaction at)
            : base(at.Connection, at.TransactionLevel, at.Name, at.options)
        {
			transaction = AdgTransaction.Synchronized(transaction);
		}

		void BeginNewTransaction(String NewName) {
			base.BeginNewTransaction(NewName);
			transaction = AdgTransaction.Synchronized(transaction);
		}

		void BeginNewTransaction() {
			base.BeginNewTransaction();
			transaction = AdgTransaction.Synchronized(transaction);
		}
	}
}
}
